namespace LosslessExtract.Core.Services.Preview;

/// <summary>The window that hosts the plate, as far as full screen goes.</summary>
public interface IPlateWindow
{
    bool IsFullScreen { get; }

    void EnterFullScreen();

    void ExitFullScreen();
}
