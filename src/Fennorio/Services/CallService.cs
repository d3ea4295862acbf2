/*
 * Opens the phone dialer with the trimmed number. It returns false for a blank number, an
 * unsupported device or any exception, and logs the exception.
 */
using Microsoft.Maui.ApplicationModel.Communication;

namespace Fennorio.Services;

public sealed class CallService
{
    public async Task<bool> TryCallAsync(string phoneNumber)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(phoneNumber) || !PhoneDialer.Default.IsSupported)
                return false;

            PhoneDialer.Default.Open(phoneNumber.Trim());
            return true;
        }
        catch (Exception ex)
        {
            await App.Log.ErrorAsync(ex, "CallService.TryCallAsync failed.");
            return false;
        }
    }
}
