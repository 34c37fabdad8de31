namespace MidaZa.Core;

public static class SetupSingleton
{
    /// <summary>
    /// This mutex is separate from the Global\BrasaRixPairing mutex, so setup and pairing do not
    /// block each other.
    /// </summary>
    public const string MutexName = @"Global\MidaZa";
}
