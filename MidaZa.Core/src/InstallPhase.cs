namespace MidaZa.Core;

/// <summary>Install steps reported to the status screen, in the order the steps run.</summary>
public enum InstallPhase
{
    Prepare,
    Download,
    Install,
    Service,
    Success
}
