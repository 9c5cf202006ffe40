namespace InsurgenceInstaller.Install;

/// <summary>A failure whose message is written for the player and is shown as it is.</summary>
public sealed class InstallException(string message, Exception? inner) : Exception(message, inner);
