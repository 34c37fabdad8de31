using MidaZa.Core;

namespace MidaZa;

/// <summary>Progress snapshot consumed by the native status screen.</summary>
internal readonly record struct InstallProgress(InstallPhase Phase, int Percent, string Message);
