namespace Harbor.Client.Core;

public sealed record InstallProgress(InstallPhase Phase, long Done, long Total, double BytesPerSecond = 0);

public enum InstallPhase { Preparing, Downloading, Assembling, Committing, Verifying }
