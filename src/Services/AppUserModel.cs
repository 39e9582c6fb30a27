using System.Runtime.InteropServices;

namespace LosslessExtract.Services;

/// <summary>
/// The process's explicit app user model id, which Windows uses to group the taskbar button and to
/// route notification activations to this unpackaged app.
/// </summary>
public static class AppUserModel
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    public static void SetAppId(string appId) => Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(appId));
}
