/*
 * Makes a browser open the kiosk page in kiosk mode at user logon. ApplyScheduledTask first
 * removes any earlier setup. It then either registers a schtasks ONLOGON task at the highest run
 * level or, when AutoStart is off or schtasks fails, writes KioskBrowser.cmd into a writable
 * Startup folder. ResolveBrowserPath and BuildBrowserArgs supply the executable and command line
 * for both routes.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Kiosk.Bridge;

public static class StartupTasks
{
    private const string TaskName = "KioskApp Browser Launcher";

    /// <summary>
    /// Any value other than "Edge" (case-insensitive) selects Chrome. When neither install path
    /// exists, the first candidate is returned anyway.
    /// </summary>
    public static string ResolveBrowserPath(string browser)
    {
        if (browser.Equals("Edge", StringComparison.OrdinalIgnoreCase))
        {
            var edge1 = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
            var edge2 = @"C:\Program Files\Microsoft\Edge\Application\msedge.exe";
            if (File.Exists(edge1)) return edge1;
            if (File.Exists(edge2)) return edge2;
            return edge1; // default
        }
        else
        {
            var chrome1 = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            var chrome2 = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe";
            if (File.Exists(chrome1)) return chrome1;
            if (File.Exists(chrome2)) return chrome2;
            return chrome1; // default
        }
    }

    public static string BuildBrowserArgs(BrowserConfig b)
    {
        // Double quotes are stripped from the URL and profile folder because both are wrapped in
        // quotes below. A null profile folder gives --user-data-dir="".
        var url = StripQuotes(b.Url ?? "https://kioskapp.example/");
        var profileDir = StripQuotes(b.ProfileDir);

        if (b.Browser.Equals("Edge", StringComparison.OrdinalIgnoreCase))
        {
            // حالت کیوسک برای Edge
            return $"--app=\"{url}\" --user-data-dir=\"{profileDir}\" " +
                   $"--profile-directory=\"Default\" --kiosk --no-first-run " +
                   $"--disable-features=msUndockedEdgeWelcomePage";
        }
        else
        {
            return $"--app=\"{url}\" --user-data-dir=\"{profileDir}\" " +
                   $"--profile-directory=\"Default\" --kiosk --no-first-run " +
                   $"--disable-translate --disable-features=Translate";
        }
    }

    private static string StripQuotes(string? value) => (value ?? "").Replace("\"", "");

    public static void ApplyScheduledTask(BrowserConfig b)
    {
        // حذف تسک قبلی
        RemoveScheduledTask();

        // With AutoStart off, the Startup-folder cmd file is written instead of a task.
        if (!b.AutoStart)
        {
            // اگر استوپ است
            CreateStartupCmd(b);
            return;
        }

        var browserPath = ResolveBrowserPath(b.Browser);
        var args = BuildBrowserArgs(b);

        // cmd.exe /c "path args" — مسیرها با فاصله همیشه داخل ""
        var cmd = $"cmd.exe /c \"\"{browserPath}\" {args}\"";

        // سازنده تسک
        var create = $" /Create /TN \"{TaskName}\" /TR \"{cmd.Replace("\"", "\\\"")}\" /SC ONLOGON /RL HIGHEST /F";

        // Inside /TR every quote is escaped as \", so with browser path P the task runs cmd.exe /c
        // ""P" args". Any nonzero schtasks exit throws and falls back to the cmd file.
        try
        {
            RunSchTasks(create);
        }
        catch
        {
            // در صورت خطای schtasks از فایل cmd در پوشه Startup استفاده می‌کنیم
            CreateStartupCmd(b);
        }
    }

    public static void RemoveScheduledTask()
    {
        // A missing task makes schtasks exit nonzero, which ignoreErrors tolerates. Failures while
        // deleting the cmd files are swallowed as well.
        RunSchTasks($" /Delete /TN \"{TaskName}\" /F", ignoreErrors: true);

        try
        {
            // امتحانی به حذف فایل CMD در هر دو مسیر عمومی و کاربری
            var commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            var userStartup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);

            foreach (var folder in new[] { commonStartup, userStartup })
            {
                var cmdFile = Path.Combine(folder, "KioskBrowser.cmd");
                if (File.Exists(cmdFile))
                {
                    File.Delete(cmdFile);
                }
            }
        }
        catch
        {
        }
    }

    // ایجاد یک فایل cmd در مسیر شروع خودکار وقتی تسک نمی‌ساخته‌ایم
    public static void CreateStartupCmd(BrowserConfig b)
    {
        var browserPath = ResolveBrowserPath(b.Browser);
        var args = BuildBrowserArgs(b);

        // The all-users Startup folder is probed first.
        var cmdPath = GetWritableStartupPath(preferCommon: true);
        var cmdContent =
            $"@echo off\r\n" +
            $"\"{browserPath}\" {args.Replace("%", "%%")}\r\n"; // cmd reads %...% as a variable; %% keeps a %

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cmdPath)!);
            // No byte-order mark: cmd would read it as part of "@echo off".
            File.WriteAllText(cmdPath, cmdContent, new UTF8Encoding(false));
        }
        catch (UnauthorizedAccessException)
        {
            // The probe can pass while the real write is denied. The retry prefers the user's
            // folder, though it can still return the common one if only that folder passes the
            // probe.
            cmdPath = GetWritableStartupPath(preferCommon: false);
            Directory.CreateDirectory(Path.GetDirectoryName(cmdPath)!);
            File.WriteAllText(cmdPath, cmdContent, new UTF8Encoding(false));
        }
    }

    private static string GetWritableStartupPath(bool preferCommon)
    {
        string? selectedFolder = null;

        var commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
        var userStartup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        var folders = preferCommon ? new[] { commonStartup, userStartup } : new[] { userStartup, commonStartup };

        foreach (var folder in folders)
        {
            try
            {
                // A folder counts as writable only if a temp file can be created and deleted in
                // it. The first such folder wins; if none qualifies, the method throws.
                var probeFile = Path.Combine(folder, ".__kiosk_write_test.tmp");
                Directory.CreateDirectory(folder);
                File.WriteAllText(probeFile, "ok");
                File.Delete(probeFile);
                selectedFolder = folder;
                break;
            }
            catch
            {
            }
        }

        if (selectedFolder is null)
            throw new Exception("No writable Startup folder found for current process.");

        return Path.Combine(selectedFolder, "KioskBrowser.cmd");
    }

    private static void RunSchTasks(string args, bool ignoreErrors = false)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "schtasks.exe",
            Arguments = args,
            CreateNoWindow = true,
            UseShellExecute = false
        };
        // ignoreErrors only skips the exit-code check, so a failure to start schtasks.exe still
        // throws. WaitForExit blocks until schtasks finishes.
        using var p = Process.Start(psi)!;
        p.WaitForExit();

        if (!ignoreErrors && p.ExitCode != 0)
            throw new Exception($"schtasks failed: {args} (ExitCode={p.ExitCode})");
    }
}
