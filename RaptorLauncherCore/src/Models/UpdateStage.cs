namespace Raptor.Launcher.Core.Models;

public enum UpdateStage
{
    Idle,
    Checking,
    Game,
    Patch,
    Launcher,
    Downloading,
    Ready,
    Launching,
    StartingGame,
    Error
}
