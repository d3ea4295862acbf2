/*
 * Runs the built MAUI app under HeadlessHost and returns its exit code.
 */
namespace Fennorio;

public static class Program
{
    public static int Main(string[] args)
    {
        return Microsoft.Maui.Controls.HeadlessHost.Run(MauiProgram.CreateMauiApp(), args);
    }
}
