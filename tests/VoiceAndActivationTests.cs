/*
 * Exercises activation and the voice features through the running bridge, with the back office
 * process supplying activation data, voice languages and packs. Packs are downloaded into the
 * folder FileVoicePlayer.GetPackRoot names, which the tests inspect directly, and calls are
 * checked through records the processes write: winmm.log lists the files played and speech.log the
 * voice and text of each spoken phrase. UseProfiles replaces the whole voiceCall block, so each
 * test sets the profiles it needs.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Kiosk.Bridge.Tests;

[Collection("service")]
public class VoiceAndActivationTests(Service service)
{
    string PackRoot(string lang) => FileVoicePlayer.GetPackRoot(lang);

    /// <summary>
    /// Enables voice calls with fa as default language and exactly the profiles given; called with
    /// none, it leaves an empty profile list.
    /// </summary>
    Task UseProfiles(params object[] profiles) =>
        service.Post("/config", new { voiceCall = new { enabled = true, defaultLanguage = "fa", profiles } });

    [Fact]
    public async Task Activation_stores_the_back_office_settings_and_refuses_unknown_or_empty_codes()
    {
        // The back office does not know NOPE, so activation fails with a 400 whose detail carries
        // the back office's 404.
        var (status, json) = await service.Post("/activate", new { activationCode = "NOPE" });
        Assert.Equal((400, "Activation failed"), (status, json!["error"]!.GetValue<string>()));
        Assert.Contains("404", json["detail"]!.GetValue<string>());
        Assert.Equal(400, (await service.Post("/activate", new { activationCode = " " })).Status);

        // A known code stores device, store and name from the back office, with the logo as a URL
        // under the back office address, and sets fa for the UI and the first voice profile.
        Assert.Equal(200, (await service.Post("/activate", new { activationCode = "DEMO-1234" })).Status);
        var cfg = (await service.Get("/config")).Json!;
        var activation = cfg["activation"]!;
        Assert.True(activation["activated"]!.GetValue<bool>());
        Assert.Equal(("kiosk-001", "store-42", "Sample Cafe"), (activation["deviceId"]!.GetValue<string>(),
            activation["storeId"]!.GetValue<string>(), activation["storeNameEn"]!.GetValue<string>()));
        Assert.Equal(Service.BackOfficeUrl + "/uploads/logos/store-42.png", activation["logoImage"]!.GetValue<string>());
        Assert.Equal("fa", cfg["ui"]!["language"]!.GetValue<string>());
        Assert.Equal("fa", cfg["voiceCall"]!["profiles"]![0]!["language"]!.GetValue<string>());
    }

    [Fact]
    public async Task Voice_languages_are_forwarded_from_the_back_office()
    {
        using var backOffice = new HttpClient();
        // Fetches the list straight from the back office and requires the bridge's answer to be
        // deep-equal to it.
        var expected = JsonNode.Parse(await backOffice.GetStringAsync(Service.BackOfficeUrl + "/api/voice-languages"));
        var forwarded = (await service.Get("/voice/languages")).Json;
        Assert.True(JsonNode.DeepEquals(expected, forwarded));
        Assert.Contains("fa-standard", forwarded!.ToJsonString());
    }

    [Fact]
    public async Task Voice_pack_download_replaces_the_languages_mp3_files()
    {
        // A stale mp3 placed first must be gone after the download, so the pack replaces the
        // folder's mp3 files instead of adding to them.
        Directory.CreateDirectory(PackRoot("fa"));
        File.WriteAllText(Path.Combine(PackRoot("fa"), "stale.mp3"), "old");
        var (status, json) = await service.Post("/voice/download-pack", new { language = "fa", packId = "fa-standard" });
        // The fa-standard pack yields 40 mp3 files.
        Assert.Equal((200, 40), (status, json!["mp3Count"]!.GetValue<int>()));
        Assert.False(File.Exists(Path.Combine(PackRoot("fa"), "stale.mp3")));

        Assert.Equal(400, (await service.Post("/voice/download-pack", new { language = "fa" })).Status);
        // A missing packId and a language of .. are both refused with 400, while an unknown pack
        // gives 502.
        Assert.Equal(400, (await service.Post("/voice/download-pack", new { language = "..", packId = "fa-standard" })).Status);
        Assert.Equal(502, (await service.Post("/voice/download-pack", new { language = "de", packId = "nope" })).Status);

        // A pack that holds no mp3 files.
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(service.BackOfficeData, "data.json")))!;
        // Adds a pack that holds only a readme to the back office's data copy, so the download
        // finds no mp3 to install and the bridge answers 500 with that title.
        data["voiceLanguages"]!.AsArray().Add(new JsonObject { ["id"] = "empty", ["language"] = "xx" });
        File.WriteAllText(Path.Combine(service.BackOfficeData, "data.json"), data.ToJsonString());
        Directory.CreateDirectory(Path.Combine(service.BackOfficeData, "packs", "empty"));
        File.WriteAllText(Path.Combine(service.BackOfficeData, "packs", "empty", "readme.txt"), "no sound");
        var empty = await service.Post("/voice/download-pack", new { language = "xx", packId = "empty" });
        Assert.Equal((500, "Voice pack has no mp3 files."), (empty.Status, empty.Json!["title"]!.GetValue<string>()));
    }

    [Fact]
    public async Task File_engine_plays_the_pack_in_speaking_order_and_reports_a_missing_file()
    {
        // Downloads the pack again first, since another run of this test deletes 1000.mp3 from it.
        await service.Post("/voice/download-pack", new { language = "fa", packId = "fa-standard" });
        await UseProfiles(new { language = "fa", engine = "file", playPreTone = true });
        // Clearing winmm.log first means the check sees only this call's files.
        File.Delete(Path.Combine(service.Records, "winmm.log"));

        Assert.Equal(200, (await service.Post("/voice/call-ticket", new { number = 125, language = "fa" })).Status);
        // The pretone comes first because playPreTone is set, then the parts of 125 in the order
        // PersianNumberHelper.Parts gives.
        Assert.Equal(new[] { "pretone", "100", "and", "20", "and", "5" },
            service.Record("winmm.log").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(Path.GetFileNameWithoutExtension));

        // With 1000.mp3 removed, calling 1000 fails with 500, and the detail names the missing
        // file.
        File.Delete(Path.Combine(PackRoot("fa"), "1000.mp3"));
        var (status, json) = await service.Post("/voice/call-ticket", new { number = 1000, language = "fa" });
        Assert.Equal(500, status);
        Assert.Contains("1000.mp3", json!["detail"]!.GetValue<string>());
    }

    [Fact]
    public async Task Windows_engine_speaks_the_filled_template_in_the_profiles_voice()
    {
        // Placeholders seen here: {numberText} takes the Persian words, while {number}, {ticket}
        // and {order} take the digits.
        await UseProfiles(new { language = "fa", engine = "windows", phraseTemplate = "شماره {numberText} ({number})" },
            new { language = "en", engine = "windows", phraseTemplate = "Ticket {ticket}" });

        var fa = (await service.Post("/voice/call-ticket", new { number = 21, language = "fa" })).Json!;
        Assert.Equal("شماره بیست و یک (21)", fa["text"]!.GetValue<string>());
        // A phraseTemplate in the request overrides the profile's template.
        var overridden = (await service.Post("/voice/call-ticket", new { number = 8, language = "en", phraseTemplate = "Order {order} is ready" })).Json!;
        Assert.Equal("Order 8 is ready", overridden["text"]!.GetValue<string>());
        // Without a language in the request, the order's language comes from the back office (order 15 is English).
        var detected = (await service.Post("/voice/call-ticket", new { number = 15, storeId = "store-42" })).Json!;
        Assert.Equal(("en", "Ticket 15"), (detected["lang"]!.GetValue<string>(), detected["text"]!.GetValue<string>()));
        // A language with no profile falls back to the default language's.
        Assert.Equal("fa", (await service.Post("/voice/call-ticket", new { number = 3, language = "de" })).Json!["lang"]!.GetValue<string>());

        // EndsWith is used because speech.log grows across tests; each line is the voice name, a
        // tab and the spoken text, in call order, and the last line shows de falling back to the
        // fa profile.
        Assert.EndsWith("Kiosk Persian\tشماره بیست و یک (21)\nKiosk English\tOrder 8 is ready\nKiosk English\tTicket 15\nKiosk Persian\tشماره سه (3)\n", service.Record("speech.log"));
    }

    [Fact]
    public async Task Call_ticket_refuses_number_zero_disabled_voice_and_no_profiles()
    {
        // Number 0 is refused, and then a disabled voiceCall block refuses a valid number too.
        Assert.Equal(400, (await service.Post("/voice/call-ticket", new { number = 0 })).Status);
        await service.Post("/config", new { voiceCall = new { enabled = false } });
        Assert.Equal(400, (await service.Post("/voice/call-ticket", new { number = 5, language = "fa" })).Status);
        // UseProfiles with no arguments re-enables voice calls with an empty profile list, which
        // gives its own error.
        await UseProfiles();
        var (status, json) = await service.Post("/voice/call-ticket", new { number = 5, language = "fa" });
        Assert.Equal(400, status);
        Assert.StartsWith("No voice profiles", json!["error"]!.GetValue<string>());
    }
}
