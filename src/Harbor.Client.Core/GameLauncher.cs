/*
 * Starts an installed game. It reads the install state and the launch entry of its manifest. The
 * executable and working directory are resolved under the install directory, and the process is
 * started without the shell. It throws when the game is not installed, the executable is missing,
 * or no process is returned.
 */
using System.Diagnostics;
using Harbor.Core;

namespace Harbor.Client.Core;

public static class GameLauncher
{
    public static Process Launch(string installDir)
    {
        var state = Installer.LoadState(installDir)
            ?? throw new InvalidOperationException("설치되어 있지 않습니다.");
        var launch = state.ReadManifest().Launch;
        var exe = ManifestValidation.ResolveUnder(installDir, launch.Executable);
        if (!File.Exists(exe))
            throw new FileNotFoundException("실행 파일이 없습니다. 파일 검증을 실행하세요.", exe);
        // An empty WorkingDirectory falls back to the executable's own folder.
        var workDir = launch.WorkingDirectory.Length > 0
            ? ManifestValidation.ResolveUnder(installDir, launch.WorkingDirectory)
            : Path.GetDirectoryName(exe)!;
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = workDir,
            Arguments = launch.Arguments,
        };
        return Process.Start(psi) ?? throw new InvalidOperationException("게임을 시작하지 못했습니다.");
    }
}
