/*
 * Hosts a local HTTP service, bound to loopback and able to run as a Windows service, that lets
 * the kiosk web page reach the machine's hardware and settings: receipt printers, the on-screen
 * keyboard, spoken ticket numbers, the card terminal and the scheduled task that launches the
 * browser. Main builds the host, registers the logger and voice service, and maps each endpoint as
 * a lambda. The lambdas close over one ConfigStore opened on the common application-data config
 * file; they read store.Config, and several of them change it and call store.Save. The receipt
 * paths instead open a fresh ConfigStore on the same file so they read the values as they are on
 * disk. The static helpers at the bottom normalise language codes, seed voice-call defaults and
 * fill phrase templates.
 */
using Kiosk.Bridge;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using QRCoder;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuestPDF.Fluent;

/// <summary>
/// Program has only static members. Request handlers share state through Main's locals (store,
/// cfgPath, appVersion, buildDateUtc), which the endpoint lambdas capture, not through fields.
/// </summary>
class Program
{
    /// <summary>
    /// Main runs once and in a fixed order: library setup, service registration, Build, middleware,
    /// endpoint mapping, then app.Run, which blocks until the host stops. Services must be
    /// registered before Build, and endpoints must be mapped before Run.
    /// </summary>
    static void Main(string[] args)
    {
        // Makes the legacy code-page encodings, which .NET Core does not include by default,
        // available to Encoding.GetEncoding for any later code that asks for them by code page.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // QuestPDF will not generate a document until a license type is set. This line must
        // therefore run before any receipt PDF is built in /print/receipt.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Professional;

        // Load local Persian font for receipts
        QuestPDF.Drawing.FontManager.RegisterFont(
            File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Fonts", "Vazirmatn-Regular.ttf"))
        );

        // Created after the global library setup. Nothing is resolved from it until Build is
        // called further down.
        var builder = WebApplication.CreateBuilder(args);

        // Application version & build time
        var asm = Assembly.GetExecutingAssembly();
        // Uses a fixed string when the assembly carries no version. /version and /health both
        // report this value.
        string appVersion = asm.GetName().Version?.ToString() ?? "1.0.0.0";
        // Stays null when the file timestamp cannot be read. /version then returns null for
        // buildDateUtc instead of failing.
        DateTime? buildDateUtc = null;
        try
        {
            // This is a trivial file timestamp read of the current assembly; no metadata semantics are affected.
            if (!string.IsNullOrEmpty(asm.Location) && File.Exists(asm.Location))
            {
                // The assembly file's last write time stands in for the build time, so copying or
                // reinstalling the file changes the reported value.
                buildDateUtc = File.GetLastWriteTimeUtc(asm.Location);
            }
        }
        catch
        {
            // ignore build date errors
        }

        // structured file logger
        builder.Services.AddSingleton<IBridgeLogger>(_ =>
        {
            // The factory runs lazily, when IBridgeLogger is first resolved by a handler or
            // service. Because it is a singleton, one FileBridgeLogger serves the whole process.
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var appDir = Path.Combine(common, "KioskApp");
            var logDir = Path.Combine(appDir, "logs");
            return new FileBridgeLogger(logDir);
        });

        // voice call service
        builder.Services.AddSingleton<IVoiceCallService, WindowsVoiceCallService>(); 
        
        // CONFIG PATH
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // /print/receipt and BuildReceiptBytes rebuild this same path on their own. Moving the
        // file here alone would leave those readers on the old location.
        var cfgPath = Path.Combine(common, "KioskApp", "config.json");

        // Config store
        var store = new ConfigStore(cfgPath);

        // Only the kiosk's own page (the origin of the configured browser URL) may call the bridge from a browser
        builder.Services.AddCors(options =>
        {
            // The name "KioskCors" is used twice: globally in UseCors and again in RequireCors on
            // the voice-call endpoint.
            options.AddPolicy("KioskCors", policy =>
            {
                policy.SetIsOriginAllowed(origin =>
                          Uri.TryCreate(store.Config.Browser.Url, UriKind.Absolute, out var kiosk) &&
                          string.Equals(kiosk.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase))
                      .AllowAnyHeader()
                      .AllowAnyMethod();
            });
        });
        
        // Run as a Windows Service (SCM)
        builder.Host.UseWindowsService(options =>
        {
            // Names the service for the service control manager. When the process is started
            // outside the service manager, UseWindowsService leaves the host running as a console
            // app.
            options.ServiceName = "Kiosk Bridge";
        });

        // Ensure CWD is app folder not System32
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        // Localhost only :9100
        builder.WebHost.UseUrls("http://127.0.0.1:9100");

        // Build freezes the service registrations. Everything after this point only adds
        // middleware and endpoints.
        var app = builder.Build();
        // The named policy is applied globally. Every request passing through, static files
        // included, gets CORS headers and preflight handling from this predicate.
        app.UseCors("KioskCors");
        // Must come before UseStaticFiles. It only rewrites a folder request to its default
        // document, and UseStaticFiles then serves that file.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        // Test endpoint
        app.MapGet("/", () => "Hello World!");
        
        // Version / build info
        app.MapGet("/version", () => Results.Ok(new
        {
            status = "ok",
            appVersion,
            buildDateUtc = buildDateUtc?.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            framework = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription
        }));

        // Health 
        app.MapGet("/health", (IBridgeLogger log) =>
        {
            // Writes one log entry per probe, so frequent health polling adds to the log steadily.
            log.Info("health-check", new { cfgPath });
            return Results.Ok(new { status = "ok", env = appVersion, version = appVersion, cfgPath });
        });

        // Start Windows On-Screen Keyboard (TabTip preferred, fallback osk.exe)
        app.MapPost("/osk", () =>
        {
            // Any exception while locating or starting either keyboard becomes a 500 problem
            // response instead of an unhandled error.
            try
            {
                // The folder resolves according to the process bitness, so a 32-bit process looks
                // under the x86 common files folder.
                var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                // Preferred: Touch Keyboard and Handwriting Panel
                var tabTip = Path.Combine(common, "Microsoft Shared", "ink", "TabTip.exe");

                if (File.Exists(tabTip))
                {
                    // Process.Start returns once the launch call completes and does not wait for
                    // the keyboard to appear. An ok response only means the process was started.
                    var psi = new ProcessStartInfo
                    {
                        FileName = tabTip,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    return Results.Ok(new { status = "ok", message = "TabTip.exe started" });
                }

                // Fallback: classic On-Screen Keyboard
                var sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
                // Reached only when TabTip.exe is absent. A TabTip.exe that exists but fails to
                // start throws into the catch below and never falls back to osk.exe.
                var osk = Path.Combine(sys32, "osk.exe");
                if (!File.Exists(osk))
                {
                    // Results.Problem with no status code answers 500.
                    return Results.Problem(
                        title: "On-Screen Keyboard not found",
                        detail: "Neither TabTip.exe nor osk.exe found on this system.");
                }

                var psi2 = new ProcessStartInfo
                {
                    FileName = osk,
                    UseShellExecute = true
                };
                Process.Start(psi2);
                return Results.Ok(new { status = "ok", message = "osk.exe started" });
            }
            catch (Exception ex)
            {
                return Results.Problem(
                    title: "Failed to start On-Screen Keyboard",
                    detail: ex.Message);
            }
        });

        // List printers
        app.MapGet("/printers", () =>
        {
            // InstalledPrinters is a non-generic collection of printer names, hence Cast<string>
            // before ToList.
            var list = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
            return Results.Ok(new { printers = list });
        });

        // Test printer (raw text/escpos test)
        app.MapPost("/printers/test", (PrinterTestRequest? req, IBridgeLogger log) =>
        {
            // The body may be missing. A null body or a blank name falls back to the configured
            // customer printer, and a 400 is returned only when both are blank.
            var name = req?.PrinterName?.Trim();
            var effective = !string.IsNullOrWhiteSpace(name) ? name : store.Config.CustomerPrinter;

            if (string.IsNullOrWhiteSpace(effective))
            {
                return Results.BadRequest(new
                {
                    error = "PrinterName is required (body.PrinterName or config.CustomerPrinter)."
                });
            }

            try
            {
                // Uses CRLF line endings, and the timestamp is in the machine's local time.
                var text =
                    "Kiosk Bridge Test\r\n" +
                    "-----------------\r\n" +
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";

                // Any exception from sending is caught below, logged with the printer name and
                // returned as a 500 carrying the exception message.
                RawPrinterHelper.SendStringToPrinter(effective, text);
                log.Info("printer-test-ok", new { printer = effective });
                return Results.Ok(new { status = "ok", printer = effective });
            }
            catch (Exception ex)
            {
                log.Error("printer-test-failed", ex, new { printer = effective });
                return Results.Problem(
                    title: $"Failed to print test on '{effective}'.",
                    detail: ex.Message,
                    statusCode: 500);
            }
        });

        // ----------------- VOICE CALL -----------------
        app.MapPost("/voice/call-ticket", async (VoiceCallRequest req, IVoiceCallService voice, IBridgeLogger log) =>
        {
            // Only positive ticket numbers are accepted. Zero and negative values are rejected
            // before the config is read.
            if (req == null || req.Number <= 0)
            {
                return Results.BadRequest(new { error = "Number must be greater than zero." });
            }

            // Voice calling must be enabled in config. A missing VoiceCall section counts as
            // disabled.
            var cfg = store.Config;
            if (cfg.VoiceCall == null || !cfg.VoiceCall.Enabled)
            {
                return Results.BadRequest(new { error = "Voice call is disabled. Enable it in config first." });
            }

            var voiceCfg = cfg.VoiceCall;

            // 1) اگر زبان در بادی نیامده، از سرور بر اساس نوع گارسون / IsMessage سفارش تعیین کن
            var fallbackUiLang = cfg.Ui?.Language ?? cfg.Activation?.Language ?? "fa";
            // The default language comes from the first non-blank source in this order:
            // VoiceCall.DefaultLanguage, Ui.Language, Activation.Language, then "fa". Normalize
            // then cuts it to two lower-case letters.
            var defaultLang = Normalize(string.IsNullOrWhiteSpace(voiceCfg.DefaultLanguage)
                ? fallbackUiLang
                : voiceCfg.DefaultLanguage);

            // A language given in the body takes priority. The back office is asked only when the
            // body's language normalises to blank.
            var requestedLang = Normalize(req.Language);
            if (string.IsNullOrWhiteSpace(requestedLang))
            {
                try
                {
                    // The lookup is best effort. Any HTTP failure, parse error or exception is
                    // logged, and the handler continues toward the default language.
                    var baseUrl = ApiBaseUrl;
                    // اگر در بادی storeId داده شده باشد، از همان استفاده کن؛ در غیر این صورت از StoreId فعالسازی دستگاه
                    var sid = !string.IsNullOrWhiteSpace(req.StoreId) ? req.StoreId : cfg.Activation?.StoreId;
                    // Asks the back office which language the order with this display number uses.
                    // storeId is appended only when the body or the activation supplies one.
                    var url = $"{baseUrl}/orders/display-language?displayOrderNumber={Uri.EscapeDataString(req.Number.ToString())}";
                    if (!string.IsNullOrWhiteSpace(sid))
                    {
                        url += $"&storeId={Uri.EscapeDataString(sid)}";
                    }

                    // A new HttpClient is created for each call, with no timeout set here. A
                    // silent back office therefore holds the request for HttpClient's default 100
                    // seconds.
                    using var http = new HttpClient();
                    using var resp = await http.GetAsync(url);
                    if (resp.IsSuccessStatusCode)
                    {
                        var raw = await resp.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(raw);
                        var root = doc.RootElement;
                        // Only an envelope shaped like {"success": true, "data": {"language":
                        // "en-US"}} changes the language, which here becomes "en". Any other shape
                        // leaves requestedLang blank.
                        if (root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True)
                        {
                            if (root.TryGetProperty("data", out var datEl) && datEl.ValueKind == JsonValueKind.Object)
                            {
                                if (datEl.TryGetProperty("language", out var langEl) && langEl.ValueKind == JsonValueKind.String)
                                {
                                    var detected = Normalize(langEl.GetString());
                                    if (!string.IsNullOrWhiteSpace(detected))
                                    {
                                        requestedLang = detected;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Non-success responses are logged with their status code and body, and
                        // the ticket call then carries on without a detected language.
                        var body = await resp.Content.ReadAsStringAsync();
                        log.Info("voice-call-ticket-detect-language-http-failed", new
                        {
                            status = (int)resp.StatusCode,
                            body,
                            ticketNumber = req.Number
                        });
                    }
                }
                catch (Exception ex)
                {
                    log.Error("voice-call-ticket-detect-language-error", ex, new { ticketNumber = req.Number });
                }
            }

            // اگر همچنان زبانی تعیین نشده، از default استفاده کن
            if (string.IsNullOrWhiteSpace(requestedLang))
            {
                // Used when neither the body nor the lookup produced a language.
                requestedLang = defaultLang;
            }

            // 2) انتخاب پروفایل: اگر requestedLang با یکی از پروفایل‌ها مچ شد همان، وگرنه Default، در نهایت اولین پروفایل
            var profiles = voiceCfg.Profiles ?? new();
            // Example: requested "de", profiles ["fa", "en"] and default "en" select the en
            // profile, with usedRequestedProfile left false.
            VoiceLanguageProfile? profile = null;
            // Records whether the requested language matched. The flag matters only when the
            // chosen profile has no language of its own.
            bool usedRequestedProfile = false;

            if (profiles.Count > 0)
            {
                profile = profiles.FirstOrDefault(p =>
                    !string.IsNullOrWhiteSpace(p.Language) &&
                    Normalize(p.Language) == requestedLang);

                if (profile != null)
                {
                    usedRequestedProfile = true;
                }
                else
                {
                    profile = profiles.FirstOrDefault(p =>
                        !string.IsNullOrWhiteSpace(p.Language) &&
                        Normalize(p.Language) == defaultLang);
                }

                if (profile == null)
                {
                    // Profiles with a blank language are skipped by both matches. They can be
                    // picked only here, when one happens to be the first entry.
                    profile = profiles.First();
                }
            }

            // Still null only when the profile list is empty or missing.
            if (profile == null)
            {
                return Results.BadRequest(new
                {
                    error = "No voice profiles are configured. Please add at least one profile in settings."
                });
            }

            // A missing engine means the file player. Any value other than "file", compared
            // case-insensitively, goes to the IVoiceCallService branch.
            var engine = (profile.Engine ?? "file").ToLowerInvariant();
            var number = req.Number;


            try
            {
                if (engine == "file")
                {
                    // File-based voice pack player, using per-language voice packs
                    var langKey = !string.IsNullOrWhiteSpace(profile.Language)
                        ? Normalize(profile.Language)
                        : (usedRequestedProfile ? requestedLang : defaultLang);

                    // The response waits for this call to finish. An exception from it lands in
                    // the catch below and yields a 500.
                    await FileVoicePlayer.PlayNumberAsync(
                        langKey,
                        number,
                        profile.PlayPreTone,
                        log);

                    // FilePackId is only logged here. The player receives the language key, not
                    // the pack id.
                    log.Info("voice-call-ticket-file", new { number, lang = langKey, packId = profile.FilePackId, pre = profile.PlayPreTone });
                    return Results.Ok(new { status = "ok", engine = "file", number, lang = langKey });
                }
                else
                {
                    // Windows TTS
                    var template = string.IsNullOrWhiteSpace(req.PhraseTemplate)
                        ? (string.IsNullOrWhiteSpace(profile.PhraseTemplate)
                            ? (Normalize(profile.Language) == "fa" ? "شماره {number}" : "Number {number}")
                            : profile.PhraseTemplate)
                        : req.PhraseTemplate;

                    // Template priority: the body's PhraseTemplate, then the profile's template,
                    // then a built-in Persian or English phrase chosen by the profile's normalised
                    // language. A profile with no language gets the English phrase.
                    var digits = number.ToString();
                    string? words = null;
                    // Number words are produced only for Persian profiles. Other languages pass
                    // null, so {numberText} is not filled for them.
                    if (Normalize(profile.Language) == "fa")
                    {
                        words = PersianNumberHelper.ToWords(number);
                    }

                    var langKey = !string.IsNullOrWhiteSpace(profile.Language)
                        ? Normalize(profile.Language)
                        : (usedRequestedProfile ? requestedLang : defaultLang);

                    // Example: template "Ticket {number}, {numberText}" with number 42 on an
                    // English profile gives "Ticket 42, {numberText}", because the word
                    // placeholder is left as written when there are no words.
                    var text = ApplyPhrase(
                        template: template,
                        digits: digits,
                        words: words,
                        lang: langKey);

                    log.Info("voice-call-ticket-tts", new { number, text, lang = langKey });
                    // Called after the log entry is written, so the attempted text is recorded
                    // even if speaking throws.
                    await voice.SpeakAsync(text, langKey);

                    return Results.Ok(new { status = "ok", engine = "windows", number, lang = langKey, text });
                }
            }
            catch (Exception ex)
            {
                // Logs the profile's raw language rather than the normalised key that was actually
                // used.
                log.Error("voice-call-ticket-error", ex, new { number, engine, lang = profile.Language, packId = profile.FilePackId });
                return Results.Problem(
                    title: "Voice call failed.",
                    detail: ex.Message,
                    statusCode: 500);
            }
        }).RequireCors("KioskCors");

        // Download / update voice pack
        app.MapPost("/voice/download-pack", async (VoicePackDownloadRequest req, IBridgeLogger log) =>
        {
            // Both fields are required. PackId chooses what to download, and Language chooses the
            // folder it is extracted into.
            if (req == null || string.IsNullOrWhiteSpace(req.Language) || string.IsNullOrWhiteSpace(req.PackId))
            {
                return Results.BadRequest(new { error = "Language and PackId are required." });
            }

            // Trimmed before validation, so surrounding spaces never reach the folder name, and "
            // en " and "en" resolve to the same folder.
            var language = req.Language.Trim();
            var packId = req.PackId.Trim();

            // The language is used as a single folder name under the voice pack root
            if (language.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                language == "." || language == "..")
            {
                // Rejecting invalid file-name characters, which include both path separators, plus
                // "." and "..", keeps the language a single folder name below the pack root.
                return Results.BadRequest(new { error = "Invalid Language." });
            }

            var baseUrl = ApiBaseUrl;
            // PackId is escaped, so any slash inside it stays within one URL segment.
            var url = $"{baseUrl}/voice-languages/{Uri.EscapeDataString(packId)}/download";

            // Per-language voice pack root
            var langRoot = FileVoicePlayer.GetPackRoot(language);
            // Created first so the temporary zip can be written inside it. CreateDirectory does
            // nothing when the folder already exists.
            Directory.CreateDirectory(langRoot);

            // The temporary name is fixed per language. With FileShare.None below, a second
            // download for the same language running at the same time fails to open the file.
            var tempZipPath = Path.Combine(langRoot, "_voice-pack.tmp.zip");

            log.Info("voice-pack-download-start", new
            {
                language,
                packId,
                url,
                targetDir = langRoot,
                tempZipPath
            });

            try
            {
                using var http = new HttpClient();
                // ResponseHeadersRead returns once the headers arrive, so the archive is streamed
                // to disk rather than held in memory.
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    // Passes null because the failure is an HTTP status, not a thrown exception.
                    log.Error("voice-pack-download-http-error", null, new
                    {
                        language,
                        packId,
                        status = (int)resp.StatusCode,
                        body
                    });

                    // 502 tells the caller that the upstream server failed, as distinct from the
                    // 500s used for local errors.
                    return Results.Problem(
                        title: "Failed to download voice pack.",
                        detail: $"HTTP {(int)resp.StatusCode}: {resp.ReasonPhrase}",
                        statusCode: 502
                    );
                }

                // ذخیره zip روی دیسک
                await using (var fs = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The using block closes the file before it is reopened as an archive; with
                    // FileShare.None still in effect, the reopen would fail.
                    await resp.Content.CopyToAsync(fs);
                }

                // The archive is read whole first, so a corrupt download keeps the old pack
                using (var zip = ZipFile.OpenRead(tempZipPath))
                    foreach (var entry in zip.Entries)
                        using (var s = entry.Open()) s.CopyTo(Stream.Null);

                // پاک کردن فایل‌های صوتی قبلی فقط در همین وویس پک این زبان
                foreach (var old in Directory.EnumerateFiles(langRoot, "*.mp3"))
                {
                    // Only .mp3 files are removed. Other files in the folder, the temporary zip
                    // included, survive, and extracted files overwrite any with the same name.
                    File.Delete(old);
                }

                // استخراج zip
                ZipFile.ExtractToDirectory(tempZipPath, langRoot, overwriteFiles: true);

                // حذف فایل موقت
                File.Delete(tempZipPath);

                // Counts only mp3 files directly in the language folder. Clips extracted into
                // subfolders of the archive are not counted.
                var mp3Count = Directory.EnumerateFiles(langRoot, "*.mp3").Count();
                // By this point the old clips are already deleted, so a pack with no mp3 files
                // leaves this language without any clips.
                if (mp3Count == 0)
                {
                    log.Error("voice-pack-download-no-mp3", null, new
                    {
                        language,
                        packId,
                        targetDir = langRoot
                    });

                    return Results.Problem(
                        title: "Voice pack has no mp3 files.",
                        detail: "Downloaded voice pack does not contain any .mp3 files.",
                        statusCode: 500
                    );
                }

                log.Info("voice-pack-download-ok", new
                {
                    language,
                    packId,
                    targetDir = langRoot,
                    mp3Count
                });

                // mp3Count lets the caller confirm how many clips arrived.
                return Results.Ok(new
                {
                    status = "ok",
                    language,
                    packId,
                    mp3Count
                });
            }
            catch (Exception ex)
            {
                // Network, disk and archive errors all end here. Old clips survive only if the
                // failure came before the deletion loop, for example a bad HTTP body or a corrupt
                // archive.
                log.Error("voice-pack-download-exception", ex, new
                {
                    language,
                    packId,
                    targetDir = langRoot,
                    tempZipPath
                });

                return Results.Problem(
                    title: "Voice pack download failed.",
                    detail: ex.Message,
                    statusCode: 500
                );
            }
            finally
            {
                // Runs on every exit, including early returns and the success path where the file
                // is already gone. Cleanup errors are swallowed so they never replace the response
                // already chosen.
                try
                {
                    if (File.Exists(tempZipPath))
                    {
                        File.Delete(tempZipPath);
                    }
                }
                catch
                {
                    // ignore cleanup errors
                }
            }
        });

        // Proxy to remote voice languages API so the browser never talks to the
        // external office API directly (avoids CORS/geo issues).
        app.MapGet("/voice/languages", async (IBridgeLogger log) =>
        {
            // Base URL for remote voice API (KIOSK_API_BASE points it elsewhere)
            var baseUrl = ApiBaseUrl;
            var url = $"{baseUrl}/voice-languages";

            try
            {
                using var http = new HttpClient();
                var resp = await http.GetAsync(url);
                // The body is read before the status check so it can be logged when the request
                // fails.
                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    log.Error("voice-langs-http-error", null, new
                    {
                        url,
                        status = (int)resp.StatusCode,
                        body
                    });

                    // The upstream status code is passed straight through, so a 404 upstream
                    // becomes a 404 here.
                    return Results.Problem(
                        title: "Failed to fetch voice languages.",
                        detail: $"HTTP {(int)resp.StatusCode}: {resp.ReasonPhrase}",
                        statusCode: (int)resp.StatusCode
                    );
                }

                // Just forward JSON as-is
                return Results.Content(body, "application/json");
            }
            catch (Exception ex)
            {
                // Network and DNS failures arrive here as exceptions and become a 500 with the
                // message.
                log.Error("voice-langs-exception", ex, new { url });
                return Results.Problem(
                    title: "Error while fetching voice languages.",
                    detail: ex.Message,
                    statusCode: 500
                );
            }
        });

        // Providers (driven by catalog)
        app.MapGet("/psp/providers", () => Results.Ok(new { providers = PspCatalog.Providers }));

        // Models by provider
        app.MapGet("/psp/models", (HttpRequest req) =>
        {
            // A missing query parameter yields an empty string, which IsValidProvider then judges.
            var provider = req.Query["provider"].ToString();
            if (!PspCatalog.IsValidProvider(provider))
                return Results.BadRequest(new { error = "Invalid provider", allowed = PspCatalog.Providers });

            var normalized = PspCatalog.NormalizeProvider(provider);
            // The dictionary is indexed with the normalised key and only after validation, so only
            // providers the catalog accepts reach this lookup.
            var models = PspCatalog.ProviderModels[normalized];
            return Results.Ok(new { provider = normalized, models });
        });

        // Connection types
        app.MapGet("/psp/connection-types", () => Results.Ok(new { types = PspCatalog.ConnectionTypes }));

        // Get current config
        app.MapGet("/config", () => Results.Ok(store.Config));

        // Save config (catalog-aware validation)
        app.MapPost("/config", (ConfigUpdateRequest body) =>
        {
            // This is a partial update: each section changes only when present in the body. Blank
            // strings are ignored, so printer names, address and phone cannot be cleared through
            // this endpoint.
            var cfg = store.Config;

            if (!string.IsNullOrWhiteSpace(body.CustomerPrinter)) cfg.CustomerPrinter = body.CustomerPrinter.Trim();
            if (!string.IsNullOrWhiteSpace(body.CashierPrinter))  cfg.CashierPrinter  = body.CashierPrinter.Trim();

            // PSP fields are all or nothing. Every validation below runs before the first PSP
            // assignment, so a 400 leaves all stored PSP fields as they were.
            if (body.Psp is not null)
            {
                var p = body.Psp;

                // Validate top-level PSP selections
                if (!PspCatalog.IsValidProvider(p.Provider))
                    return Results.BadRequest(new { error = "Invalid provider", allowed = PspCatalog.Providers });

                // Later checks and the stored values use this normalised provider, not the raw
                // input.
                var provider = PspCatalog.NormalizeProvider(p.Provider);

                if (!PspCatalog.IsValidModel(provider, p.DeviceModel))
                    return Results.BadRequest(new { error = "Invalid deviceModel", allowed = PspCatalog.ProviderModels[provider] });

                var deviceModel = PspCatalog.NormalizeModel(provider, p.DeviceModel);

                if (!PspCatalog.IsValidConn(p.ConnectionType))
                    return Results.BadRequest(new { error = "Invalid connectionType", allowed = PspCatalog.ConnectionTypes });

                var conn = PspCatalog.NormalizeConn(p.ConnectionType);

                // Common identifiers
                if (string.IsNullOrWhiteSpace(p.TerminalId) ||
                    string.IsNullOrWhiteSpace(p.MerchantId) ||
                    string.IsNullOrWhiteSpace(p.DeviceSerial))
                {
                    return Results.BadRequest(new { error = "Missing required identifiers: TerminalId/MerchantId/DeviceSerial" });
                }

                // Connection-specific validation
                switch (conn)
                {
                    // Only LAN and RS232 have required fields. USB and any other type that
                    // IsValidConn accepts pass without further checks.
                    case "LAN":
                        if (string.IsNullOrWhiteSpace(p.Ip) || p.Port is null)
                            return Results.BadRequest(new { error = "LAN requires Ip and Port" });
                        break;

                    case "RS232":
                        if (string.IsNullOrWhiteSpace(p.Com) || p.Baud is null)
                            return Results.BadRequest(new { error = "RS232 requires Com and Baud" });
                        break;

                    case "USB":
                        // UsbPath optional
                        break;
                }

                // Save normalized
                cfg.Psp.Provider       = provider;
                cfg.Psp.DeviceModel    = deviceModel;
                cfg.Psp.ConnectionType = conn;

                cfg.Psp.TerminalId   = p.TerminalId.Trim();
                cfg.Psp.MerchantId   = p.MerchantId.Trim();
                cfg.Psp.DeviceSerial = p.DeviceSerial.Trim();

                // The connection fields are copied as sent, whatever the chosen type. Nulls in the
                // body clear the stored values, and values for other types are kept as given.
                cfg.Psp.Ip       = p.Ip;
                cfg.Psp.Port     = p.Port;
                cfg.Psp.Com      = p.Com;
                cfg.Psp.Baud     = p.Baud;
                cfg.Psp.UsbPath  = p.UsbPath;
            }

            if (body.Browser is not null)
            {
                // Each browser field is replaced, nulls included. Unlike /browser/save, no
                // defaults are filled in and the scheduled task is not updated.
                cfg.Browser.Browser    = body.Browser.Browser;
                cfg.Browser.Url        = body.Browser.Url;
                cfg.Browser.ProfileDir = body.Browser.ProfileDir;
            }

            if (body.Activation is not null)
{
    // Only allow updating ActivationCode from the client.
    // Other fields (Activated, DeviceId, ActivatedAt, StoreName, Language, Theme, Images)
    // are controlled by the bridge itself, not by the browser.
    if (!string.IsNullOrWhiteSpace(body.Activation.ActivationCode))
    {
        cfg.Activation.ActivationCode = body.Activation.ActivationCode.Trim();
    }
}

            // Nullable, so leaving it out keeps the current setting, while an explicit false turns
            // tax off.
            if (body.TaxEnabled.HasValue)
                cfg.TaxEnabled = body.TaxEnabled.Value;

            if (!string.IsNullOrWhiteSpace(body.StoreAddress))
                cfg.StoreAddress = body.StoreAddress.Trim();

            if (!string.IsNullOrWhiteSpace(body.StorePhone))
                cfg.StorePhone = body.StorePhone.Trim();

            if (body.VoiceCall is not null)
            {
                // Replace whole voice call settings
                cfg.VoiceCall = body.VoiceCall;

                // Sane defaults if missing
                if (string.IsNullOrWhiteSpace(cfg.VoiceCall.DefaultLanguage))
                {
                    cfg.VoiceCall.DefaultLanguage = "fa"; // default Persian
                }

                // Ensures Profiles is not null after a voice section is saved, so the call
                // endpoint can count and search it.
                cfg.VoiceCall.Profiles ??= new();
            }

            // Reached only when every validation above has passed. Any 400 returns before the file
            // is written.
            store.Save();
            return Results.Ok(new { status = "ok", config = cfg });
        });

        // Print endpoint (basic)
        app.MapPost("/print", async (HttpContext ctx) =>
        {
            // A literal JSON null gives null and the 400 below. Malformed JSON makes
            // ReadFromJsonAsync throw instead.
            var req = await ctx.Request.ReadFromJsonAsync<PrintRequest>();
            if (req is null) return Results.BadRequest(new { error = "invalid body" });

            // Only mode "raw" prints, and only to a configured printer; other modes are ignored.
            // Data is base64 of the exact bytes to send, and null data becomes zero bytes.
            if (req.Customer?.Mode == "raw" &&
                !string.IsNullOrEmpty(store.Config.CustomerPrinter))
            {
                var bytes = Convert.FromBase64String(req.Customer.Data ?? "");
                RawPrinterHelper.SendBytesToPrinter(
                    store.Config.CustomerPrinter!,
                    bytes,
                    docName: $"Job-{req.JobId}-Customer",
                    copies: req.Customer.Copies);
            }

            // The customer job has already been sent by the time the cashier data is decoded. A
            // failure here therefore leaves the customer copy printed.
            if (req.Cashier?.Mode == "raw" &&
                !string.IsNullOrEmpty(store.Config.CashierPrinter))
            {
                var bytes = Convert.FromBase64String(req.Cashier.Data ?? "");
                RawPrinterHelper.SendBytesToPrinter(
                    store.Config.CashierPrinter!,
                    bytes,
                    docName: $"Job-{req.JobId}-Cashier",
                    copies: req.Cashier.Copies);
            }

            // Lists the configured printer names whether or not anything was printed.
            return Results.Ok(new
            {
                status = "ok",
                printers = new[] { store.Config.CustomerPrinter, store.Config.CashierPrinter }
            });
        });
        
        // Direct receipt printing using our own layout (QuestPDF + thermal driver)
        app.MapPost("/print/receipt", async (HttpContext ctx) =>
        {
            // A literal JSON null body gives the 400 below. Malformed JSON makes the read throw
            // instead.
            var order = await ctx.Request.ReadFromJsonAsync<OrderDto>();
            if (order is null)
            {
                return Results.BadRequest(new { error = "invalid order body" });
            }

            // Always reload latest config from disk so TaxEnabled / address / phone are up-to-date
            var common   = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var cfgPath  = Path.Combine(common, "KioskApp", "config.json");
            // This fresh store supplies tax, address and phone as they are on disk. The printer
            // names below still come from the shared store.Config.
            var cfgStore = new ConfigStore(cfgPath);
            var cfg      = cfgStore.Config;

            // Build docs for customer and cashier
            var customerOptions = new Kiosk.Bridge.Receipt.ReceiptPrintOptions
            {
                IsCustomerCopy = true,
                TaxEnabled     = cfg.TaxEnabled,
                StoreAddress   = cfg.StoreAddress,
                StorePhone     = cfg.StorePhone
            };

            var cashierOptions = new Kiosk.Bridge.Receipt.ReceiptPrintOptions
            {
                IsCustomerCopy = false,
                TaxEnabled     = cfg.TaxEnabled,
                StoreAddress   = cfg.StoreAddress,
                StorePhone     = cfg.StorePhone
            };

            // Both PDFs are generated even when one of the printers is not configured.
            var custPdf = new Kiosk.Bridge.Receipt.ReceiptDocument(order, customerOptions)
                .GeneratePdf();

            var cashPdf = new Kiosk.Bridge.Receipt.ReceiptDocument(order, cashierOptions)
                .GeneratePdf();

            if (!string.IsNullOrEmpty(store.Config.CustomerPrinter))
            {
                // The suffix C marks the customer copy and K the cashier copy in the spool
                // document name, the same scheme /pay uses.
                Kiosk.Bridge.Receipt.PdfThermalPrinter.Print(
                    custPdf,
                    store.Config.CustomerPrinter!,
                    $"RCP-{order.OrderNumber}-C",
                    Kiosk.Bridge.Receipt.PdfThermalPrinter.DefaultDpi
                );
            }

            if (!string.IsNullOrEmpty(store.Config.CashierPrinter))
            {
                Kiosk.Bridge.Receipt.PdfThermalPrinter.Print(
                    cashPdf,
                    store.Config.CashierPrinter!,
                    $"RCP-{order.OrderNumber}-K",
                    Kiosk.Bridge.Receipt.PdfThermalPrinter.DefaultDpi
                );
            }

            return Results.Ok(new
            {
                status = "ok",
                printers = new[] { store.Config.CustomerPrinter, store.Config.CashierPrinter }
            });
        });

        // Simple POS activation
        app.MapPost("/activate", async (ActivateRequest req, IBridgeLogger log) =>
        {
            // cfg is the object store.Config returns at this point. The store-id lookup and the
            // voice defaults below work through it.
            var cfg = store.Config;

            var code = req?.ActivationCode?.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                return Results.BadRequest(new { error = "ActivationCode required" });
            }

            // On failure the handler returns 400 before touching the config, so the saved
            // activation stays as it was.
            var verify = await ActivationVerifier.VerifyAsync(code);
            if (!verify.Ok)
            {
                return Results.BadRequest(new
                {
                    error = "Activation failed",
                    detail = verify.Error
                });
            }

            // Map VerifyResult → ActivationConfig
            store.Config.Activation = new ActivationConfig
            {
                Activated      = true,
                ActivationCode = code,
                DeviceId       = verify.DeviceId,
                ActivatedAt    = DateTime.UtcNow,

                StoreNameFa    = verify.Ui.StoreName.Fa,
                StoreNameEn    = verify.Ui.StoreName.En,
                StoreNameAr    = verify.Ui.StoreName.Ar,
                Language       = verify.Ui.Language,

                ThemeColor     = verify.Ui.ThemeColor,
                LogoImage      = verify.Ui.LogoImage,
                BackgroundImage= verify.Ui.BackgroundImage
            };
            
            
            // ---- After successful activation: get storeId from remote API by activation code ----
            try
            {
                // Store-id failures are only logged. Activation still succeeds and is saved
                // without a store id.
                var baseUrl = ApiBaseUrl;
                var url = $"{baseUrl}/menu/by-device/{cfg.Activation.ActivationCode}";

                using var http = new HttpClient();
                var resp = await http.GetAsync(url);
                var json = await resp.Content.ReadAsStringAsync();

                if (resp.IsSuccessStatusCode)
                {
                    using var doc  = JsonDocument.Parse(json);
                    var root       = doc.RootElement;
                    // GetProperty throws when data or storeId is missing, and the catch logs it.
                    // GetString returns null for a JSON null.
                    var data       = root.GetProperty("data");
                    var storeIdStr = data.GetProperty("storeId").GetString();

                    cfg.Activation.StoreId = storeIdStr;

                    log.Info("activation-storeid-ok", new
                    {
                        code = cfg.Activation.ActivationCode,
                        storeId = storeIdStr
                    });
                }
                else
                {
                    log.Error("activation-storeid-http-error", null, new
                    {
                        status = (int)resp.StatusCode,
                        body   = json
                    });
                }
            }
            catch (Exception ex)
            {
                log.Error("activation-storeid-exception", ex, new
                {
                    code = cfg.Activation?.ActivationCode
                });
            }
            // -------------------------------------------------------------------------------
            
            // ---- Initialize VoiceCall config with default profile from UI.Language ----
            BootstrapVoiceCallDefaults(cfg);
            
            // Apply UI preview into config
            store.Config.Ui = verify.Ui;
            // A single save persists the activation, store id, voice defaults and UI together.
            store.Save();

            return Results.Ok(new
            {
                status = "ok",
                activated = true,
                deviceId = verify.DeviceId,
                ui = verify.Ui
            });
        });

        // Detect browsers
        app.MapGet("/browser/detect", () =>
        {
            // Always reports the same two browsers, each with its resolved path and whether that
            // file exists.
            var list = new List<BrowserDetectResult>();

            var edgePath   = StartupTasks.ResolveBrowserPath("Edge");
            var chromePath = StartupTasks.ResolveBrowserPath("Chrome");

            list.Add(new BrowserDetectResult("Edge",   edgePath,   File.Exists(edgePath)));
            list.Add(new BrowserDetectResult("Chrome", chromePath, File.Exists(chromePath)));

            return Results.Ok(new { browsers = list });
        });

        // Save browser settings & ensure scheduled task
        app.MapPost("/browser/save", (BrowserConfig body) =>
        {
            // Any value other than "Chrome", in any case and including null, becomes "Edge".
            body.Browser = body.Browser?.Equals("Chrome", StringComparison.OrdinalIgnoreCase) == true
                ? "Chrome"
                : "Edge";

            if (string.IsNullOrWhiteSpace(body.ProfileDir))
                body.ProfileDir = @"C:\KioskProfile";

            if (string.IsNullOrWhiteSpace(body.Url))
                body.Url = "https://kioskapp.vendor.example/";

            store.Config.Browser = body;
            store.Save();

            // The scheduled task is rewritten from the settings just saved, so the task always
            // follows the persisted config.
            StartupTasks.ApplyScheduledTask(body);

            return Results.Ok(new { status = "ok", browser = store.Config.Browser });
        });

        // Launch browser now (via schtasks)
        app.MapPost("/browser/launch-now", () =>
        {
            var b = store.Config.Browser;

            // Ensure task matches the latest config, then trigger it.
            StartupTasks.ApplyScheduledTask(b);

            var psi = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = " /Run /TN \"KioskApp Browser Launcher\"",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // Not awaited, and the exit code is not checked, so triggered only means schtasks was
            // started.
            Process.Start(psi);

            return Results.Ok(new { status = "ok", triggered = true });
        });

        // Connectivity ping to PSP (LAN/RS232)
        app.MapGet("/psp/ping", async () =>
        {
            // Only LAN and RS232 can be pinged. USB and unset types fall through to the final 400.
            var psp = store.Config.Psp;

            if (string.Equals(psp.ConnectionType, "LAN", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(psp.Ip) || psp.Port == null)
                    return Results.BadRequest(new { ok = false, error = "LAN requires Ip/Port" });

                try
                {
                    using var client = new TcpClient();
                    // The three-second token bounds the connect attempt. A timeout throws and is
                    // returned as a 400 with the exception message.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await client.ConnectAsync(psp.Ip!, psp.Port!.Value, cts.Token);
                    return Results.Ok(new { ok = true, mode = "LAN", target = $"{psp.Ip}:{psp.Port}" });
                }
                catch (Exception ex)
                {
                    return Results.BadRequest(new { ok = false, error = ex.Message });
                }
            }
            else if (string.Equals(psp.ConnectionType, "RS232", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Baud defaults to 115200 when unset. Opening and closing at once only checks
                    // that the port exists and can be opened by this process.
                    using var port = new SerialPort(psp.Com!, psp.Baud ?? 115200);
                    port.Open();
                    port.Close();
                    return Results.Ok(new { ok = true, mode = "RS232", com = psp.Com, baud = psp.Baud });
                }
                catch (Exception ex)
                {
                    return Results.BadRequest(new { ok = false, error = ex.Message });
                }
            }

            return Results.BadRequest(new { ok = false, error = "Unsupported connection type" });
        });

        // Sale request (routes to selected model+connection)
        app.MapPost("/pay", async (PayWithOptionalOrder body, IBridgeLogger log) =>
        {
            // The amount must be positive and OrderId non-blank before the terminal is contacted.
            if (body is null || body.Amount <= 0 || string.IsNullOrWhiteSpace(body.OrderId))
                return Results.BadRequest(new { error = "invalid payload (amount/orderId)" });

            // Calculate amount to send to PSP (with or without VAT)
            long amountForPsp = store.Config.TaxEnabled
                ? (long)Math.Round(body.Amount * 1.10m, MidpointRounding.AwayFromZero)
                : body.Amount;

            // With tax on, 10% is added and rounded half away from zero before sending. For
            // example, 1000 becomes 1100, and 1005 becomes 1105.5, which rounds to 1106.
            var resp = await PspConnector.SendSaleAsync(
                store.Config,
                amountForPsp,
                body.OrderId,
                log);

            // resp.Ok alone decides approval, which gates error mapping, receipt printing and the
            // response status.
            bool approved = resp.Ok;

            // Log pay request and response
            log.Info("pay-request", new
            {
                orderId    = body.OrderId,
                amount     = body.Amount,
                amountForPsp,
                taxEnabled = store.Config.TaxEnabled,
                provider   = store.Config.Psp?.Provider,
                model      = store.Config.Psp?.DeviceModel
            });

            // Errors are mapped only for sales that were not approved. On approval mapped stays
            // null and the error fields stay empty.
            BridgeError? mapped = null;
            if (!approved)
            {
                var provider = store.Config.Psp?.Provider ?? "unknown";
                mapped = PspErrorMapper.Map(provider, resp.RsCode, resp.Error);
            }

            log.Info("pay-response", new
            {
                orderId   = body.OrderId,
                approved  = approved,
                provider  = store.Config.Psp?.Provider,
                model     = store.Config.Psp?.DeviceModel,
                rrn       = resp.Rrn,
                stan      = resp.Stan,
                rsCode    = resp.RsCode,
                bridgeCode = mapped?.Code,
                bridgeMsg  = mapped?.Message
            });

            // These flags tell the caller which copies went out. They stay false when a printer is
            // not configured or printing failed.
            bool cashierPrinted = false;
            bool customerPrinted = false;

            // اگر پرداخت موفق بود و آبجکت سفارش را داشتیم، رسید را چاپ کن
            if (approved && body.Order != null)
            {
                // The sale is already approved: a printer that fails must not lose that answer
                try
                {
                    // The cashier copy prints first. An exception there skips the customer copy,
                    // and the log records both flags at the moment of failure.
                    if (!string.IsNullOrEmpty(store.Config.CashierPrinter))
                    {
                        var bytes = BuildReceiptBytes(body.Order, resp, false);
                        RawPrinterHelper.SendBytesToPrinter(
                            store.Config.CashierPrinter!,
                            bytes,
                            docName: $"RCP-{body.Order.OrderNumber}-K",
                            copies: 1);
                        cashierPrinted = true;
                    }

                    if (!string.IsNullOrEmpty(store.Config.CustomerPrinter))
                    {
                        var bytes = BuildReceiptBytes(body.Order, resp, true);
                        RawPrinterHelper.SendBytesToPrinter(
                            store.Config.CustomerPrinter!,
                            bytes,
                            docName: $"RCP-{body.Order.OrderNumber}-C",
                            copies: 1);
                        customerPrinted = true;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("pay-print-error", ex, new { orderId = body.OrderId, cashierPrinted, customerPrinted });
                }
            }
            
            // Amount reports what was sent to the terminal, tax included. RsCode and ErrorMessage
            // prefer the mapped values and fall back to the raw response.
            var result = new PayResult
            {
                OrderId     = body.OrderId,
                Amount      = amountForPsp,
                Approved    = approved,
                Rrn         = resp.Rrn,
                Stan        = resp.Stan,
                CardMasked  = resp.CardMasked,
                PspName     = store.Config.Psp?.Provider + "/" + store.Config.Psp?.DeviceModel,
                RsCode      = mapped?.RsCode ?? resp.RsCode,
                ErrorCode   = mapped?.Code,
                ErrorMessage= mapped?.Message ?? resp.Error,
                Payload     = new { raw = resp }
            };

            // Always answers 200. Approval is carried by status "ok" or "failed", and the print
            // section names only printers that actually received a job.
            return Results.Ok(new
            {
                status = approved ? "ok" : "failed",
                result,
                print = new
                {
                    cashierPrinter  = cashierPrinted ? store.Config.CashierPrinter : null,
                    customerPrinter = customerPrinted ? store.Config.CustomerPrinter : null
                }
            });
        });

        // Builds a simple ESC/POS receipt (customer/cashier) for direct kitchen/desk printing
        static byte[] BuildReceiptBytes(
            OrderDto order,
            PspConnector.SaleResponse payResp,
            bool isCustomerCopy)
        {
            // Reads the config file fresh for every receipt, so tax, address and phone match the
            // file on disk.
            var common  = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var cfgPath = Path.Combine(common, "KioskApp", "config.json");
            var store   = new ConfigStore(cfgPath);
            var cfg     = store.Config;

            var taxEnabled = cfg.TaxEnabled;
            var address    = cfg.StoreAddress ?? "";
            var phone      = cfg.StorePhone   ?? "";

            // Tax is 10% of TotalAmount, rounded half away from zero, and is worked out separately
            // from the amount /pay sent. Example: 12345 gives 1234.5, which rounds to 1235, for a
            // grand total of 13580.
            var subTotal = order.TotalAmount;
            var tax      = taxEnabled
                ? (long)Math.Round(subTotal * 0.10m, MidpointRounding.AwayFromZero)
                : 0L;
            var grand    = subTotal + tax;

            // Service type summary
            string svcSummary;
            // Unknown or null service types give an empty summary, which drops that part of the
            // order-type line.
            switch (order.ServiceType)
            {
                case "dine-in":
                    svcSummary = "سرو در سالن";
                    break;
                case "takeaway":
                    svcSummary = "بیرون‌بر";
                    break;
                case "delivery":
                    svcSummary = "ارسال";
                    break;
                default:
                    svcSummary = "";
                    break;
            }

            // Commands build up in call order. ToArray at the end returns them all as one byte
            // array for the raw print job.
            var builder = new EscPosBuilder()
                .Init();

            // Store name
            var storeName = string.IsNullOrWhiteSpace(order.StoreName)
                ? "فروشگاه شما"
                : order.StoreName;

            // PersianLine is given a width of 512 on every call.
            builder
                .AlignCenter()
                .PersianLine(storeName, width: 512, fontFamily: "Tahoma", fontSize: 28)
                .Ln(1);

            // Store address / phone (if configured)
            if (!string.IsNullOrWhiteSpace(address) || !string.IsNullOrWhiteSpace(phone))
            {
                if (!string.IsNullOrWhiteSpace(address))
                {
                    builder.PersianLine(address, width: 512, fontFamily: "Tahoma", fontSize: 18);
                }

                if (!string.IsNullOrWhiteSpace(phone))
                {
                    builder.PersianLine("تلفن: " + phone, width: 512, fontFamily: "Tahoma", fontSize: 18);
                }

                builder.Ln(1);
            }

            // Order header
            builder
                .AlignRight()
                .PersianLine(
                    $"شماره سفارش: {order.OrderNumber}    تاریخ: {order.OrderDate}",
                    width: 512,
                    fontFamily: "Tahoma",
                    fontSize: 18
                );

            // The line is printed only when at least one part exists. The spacing separator is
            // added only when both parts are present.
            if (!string.IsNullOrWhiteSpace(svcSummary) || !string.IsNullOrWhiteSpace(order.TableNumber))
            {
                var line = "";
                if (!string.IsNullOrWhiteSpace(svcSummary))
                {
                    line += "نوع سفارش: " + svcSummary;
                }

                if (!string.IsNullOrWhiteSpace(order.TableNumber))
                {
                    if (!string.IsNullOrEmpty(line))
                        line += "    ";
                    line += "شماره میز: " + order.TableNumber;
                }

                builder.PersianLine(line, width: 512, fontFamily: "Tahoma", fontSize: 18);
            }

            builder.Ln(1);

            // Items
            builder
                .AlignCenter()
                .Text(new string('-', 42))
                .Ln(1);

            builder
                .AlignRight()
                .PersianLine("اقلام سفارش", width: 512, fontFamily: "Tahoma", fontSize: 20)
                .Ln(1);

            builder
                .AlignCenter()
                .Text(new string('-', 42))
                .Ln(1);

            // A null item list prints an empty items section between the separators.
            foreach (var it in order.Items ?? Array.Empty<OrderItemDto>())
            {
                // Line 1: title (right aligned)
                var title = it.Title ?? "";
                // Titles longer than 40 characters are cut to 40, counted in UTF-16 code units.
                if (title.Length > 40)
                    title = title.Substring(0, 40);

                builder
                    .AlignRight()
                    .PersianLine(title, width: 512, fontFamily: "Tahoma", fontSize: 18);

                // Line 2: qty + price (also RTL)
                var line2 =
                    $"تعداد: {it.Qty}    " +
                    $"مبلغ: {it.UnitPrice:n0}";

                builder
                    .AlignRight()
                    .PersianLine(line2, width: 512, fontFamily: "Tahoma", fontSize: 16)
                    .Ln(0);
                
                builder.Ln(1); 
            }

            builder
                .AlignCenter()
                .Text(new string('-', 42))
                .Ln(1);

            // Totals
            builder
                .AlignRight()
                .PersianLine("خلاصه مبالغ", width: 512, fontFamily: "Tahoma", fontSize: 20)
                .Ln(1);

            // The n0 format groups thousands with the separator of the current culture.
            builder.PersianLine($"مبلغ سفارش: {subTotal:n0} ریال", width: 512, fontFamily: "Tahoma", fontSize: 18);
            builder.PersianLine($"مبلغ مالیات: {tax:n0} ریال",   width: 512, fontFamily: "Tahoma", fontSize: 18);
            builder.PersianLine($"مبلغ کل: {grand:n0} ریال",       width: 512, fontFamily: "Tahoma", fontSize: 20);
            builder.Ln(1);

            // Payment info + QR فقط برای رسید مشتری
            if (isCustomerCopy)
            {
                // Payment info for customer
                if (payResp != null)
                {
                    // Payment details print left-aligned as plain Text, and only when a card
                    // number or RRN is present; whichever is missing shows as "-".
                    builder.AlignLeft();

                    if (!string.IsNullOrWhiteSpace(payResp.CardMasked) ||
                        !string.IsNullOrWhiteSpace(payResp.Rrn))
                    {
                        var cardMasked = string.IsNullOrWhiteSpace(payResp.CardMasked)
                            ? "-" : payResp.CardMasked;
                        var rrn = string.IsNullOrWhiteSpace(payResp.Rrn)
                            ? "-" : payResp.Rrn;

                        builder
                            .Text("Card: " + cardMasked + "   RRN: " + rrn)
                            .Ln(1);
                    }
                }

                // QR code
                var invoiceUrl = "https://kioskapp.vendor.example/invoice/" + order.OrderNumber;

                // The QR code holds the invoice address for this order number, and 6 is passed to
                // QrCode as its size argument.
                builder
                    .AlignCenter()
                    .Ln(1)
                    .QrCode(invoiceUrl, 6)
                    .Ln(1);

                builder
                    .AlignLeft()
                    .Text("https://vendor.example")
                    .Ln(1);
            }

            // Adds a final line feed before the cut, for both copies.
            builder
                .Ln(1)
                .Cut(true);

            return builder.ToArray();
        }

        // Configure mock mode (safe; no PSP touch)
        app.MapPost("/psp/mock", (MockRequest body) =>
        {
            // Stores the mock settings without validation and saves them at once.
            store.Config.Psp.MockMode   = body.MockMode;
            store.Config.Psp.MockResult = body.MockResult;
            store.Save();
            return Results.Ok(new { status = "ok", mockMode = body.MockMode, mockResult = body.MockResult });
        });

        // An exception escaping Run, such as a startup failure, is appended to a dated log file
        // before being rethrown.
        try
        {
            app.Run();
        }
        catch (Exception ex)
        {
            try
            {
                var commonL = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var appDirL = Path.Combine(commonL, "KioskApp");
                var logDir  = Path.Combine(appDirL, "logs");
                Directory.CreateDirectory(logDir);

                // Named by local date, so all startup failures on one day go into one file.
                var logFile = Path.Combine(logDir, $"bridge-startup-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(logFile, ex.ToString() + Environment.NewLine);
            }
            catch
            {
                // نباید خود لاگ‌گذاری باعث کرش بیشتر بشه
            }

            // Rethrown so the process still fails, and the service manager sees it stop.
            throw;
        }
    }
    
    // The back office's API: KIOSK_API_BASE (the site root, as ActivationVerifier reads it) + "/api".
    static string ApiBaseUrl => Environment.GetEnvironmentVariable("KIOSK_API_BASE") is { } root
        ? root.TrimEnd('/') + "/api"
        : "https://kiosk.vendor.example/api";

    /// <summary>
    /// Handlers compare languages only in this form. Examples: "EN-us" gives "en", " fa " gives
    /// "fa", a one-letter code is kept as it is, and null or blank gives "".
    /// </summary>
    static string Normalize(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang)) return "";
        lang = lang.Trim();
        // نگه داشتن دو حرفی زبان
        if (lang.Length >= 2) lang = lang.Substring(0, 2);
        return lang.ToLowerInvariant();
    }
    
    /// <summary>
    /// Fills in only what is missing. An existing default language or any existing profile is left
    /// alone, so repeated activations add no duplicates.
    /// </summary>
    static void BootstrapVoiceCallDefaults(DeviceConfig cfg)
    {
        cfg.VoiceCall ??= new VoiceCallConfig();
        cfg.VoiceCall.Profiles ??= new();

        // Ui.Language first, then Activation.Language, then "fa". The value is stored as given,
        // without Normalize, unlike in the call endpoint.
        var lang = cfg.Ui?.Language
                   ?? cfg.Activation?.Language
                   ?? "fa";

        // Default language = همان زبان پایه UI
        if (string.IsNullOrWhiteSpace(cfg.VoiceCall.DefaultLanguage))
        {
            cfg.VoiceCall.DefaultLanguage = lang;
        }

        // اگر هیچ پروفایلی ثبت نشده: یک پروفایل پایه برای همین زبان بساز
        if (!cfg.VoiceCall.Profiles.Any())
        {
            // The seed profile uses the file engine with no pack id, so calls play from the voice
            // pack folder of this language.
            var profile = new VoiceLanguageProfile
            {
                Language       = lang,
                Engine         = "file",
                PlayPreTone    = true,
                FilePackId     = null,
                PhraseTemplate = lang == "fa"
                    ? "شماره {number}"
                    : "Number {number}"
            };

            cfg.VoiceCall.Profiles.Add(profile);
        }
    }

    /// <summary>
    /// Replacement is case-insensitive, so "{Number}" works as well. {number}, {ticket} and {order}
    /// all become the digits, and {numberText} is replaced only when words are given.
    /// </summary>
    static string ApplyPhrase(string template, string digits, string? words, string lang)
    {
        var result = template;

        // پشتیبانی از چند نام placeholder
        result = result
            .Replace("{number}", digits, StringComparison.OrdinalIgnoreCase)
            .Replace("{ticket}", digits, StringComparison.OrdinalIgnoreCase)
            .Replace("{order}",  digits, StringComparison.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(words))
        {
            result = result.Replace("{numberText}", words, StringComparison.OrdinalIgnoreCase);
        }

        return result;
    }
    /// <summary>
    /// Performs the same substitutions as ApplyPhrase, in the same order and with the same
    /// case-insensitive matching.
    /// </summary>
    static string ApplyTemplate(string template, string digits, string? words, string lang)
    {
        // Support a few common placeholder names
        var result = template;

        result = result
            .Replace("{number}", digits, StringComparison.OrdinalIgnoreCase)
            .Replace("{ticket}", digits, StringComparison.OrdinalIgnoreCase)
            .Replace("{order}",  digits, StringComparison.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(words))
        {
            result = result.Replace("{numberText}", words, StringComparison.OrdinalIgnoreCase);
        }

        return result;
    }
}
