/*
 * Runs fireb's jobs end to end. Each test writes a database file and save files into its own
 * temporary folder, builds a Scene, and sends the messages the scene's buttons send. It then
 * checks the GUI tree through Scene and the stored JSON through Db. The constructor points the
 * persistent data path and the database folder at that folder through environment settings, and
 * Dispose ends the scene and deletes the folder. Mechs builds numbered mechs whose order by date,
 * rating and id can be traced from the index.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// the engine's scene is one for the process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job started from the example's scene as its button starts it, on a database of the test's own.
public class FirebTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, preferences
    /// file and database.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("fireb").FullName;
    /// <summary>
    /// Saved here so that Dispose can undo the time zone change made by the rating test.
    /// </summary>
    readonly string zone = Environment.GetEnvironmentVariable("TZ");

    public FirebTests()
    {
        // Both paths read these settings on every access, so they must be set before the Scene is
        // built.
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dir);
        Environment.SetEnvironmentVariable("FIREBASE_DATABASE_DIR", dir);
    }

    public void Dispose()
    {
        // Quit runs the OnDisable handlers while the files still exist, and only then is the
        // folder removed.
        EngineLoop.Quit();
        Directory.Delete(dir, true);
        Environment.SetEnvironmentVariable("TZ", zone);
        // TimeZoneInfo caches the local zone, so the cache must be cleared for the restored TZ to
        // take effect.
        TimeZoneInfo.ClearCachedData();
    }

    /// <summary>
    /// The database file is named after the host the game passes to Firebase.CreateNew, plus
    /// ".json", inside FIREBASE_DATABASE_DIR.
    /// </summary>
    string DbFile => Path.Combine(dir, "YOUR_FIREBASE_PROJECT_ID.firebaseio.com.json");

    /// <summary>
    /// The saves1 folder is created by camera_control's Awake when the Scene is built.
    /// </summary>
    string Save(string name) => Path.Combine(dir, "saves1", name);

    static string Date(int day) => new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Local).AddDays(day).ToBinary().ToString();

    // m<i> published on day i with rating i * 2 % 3, by c<i> from "me" (even i) or "other"; icon of i + 1 bytes
    static JsonObject Mechs(int count)
    {
        JsonObject names = new JsonObject(), icos = new JsonObject(), datas = new JsonObject();
        for (int i = 0; i < count; i++)
        {
            // For example, i = 2 gives rating 1, id "me", creator c2, an icon of 3 bytes and data
            // {7, 2}.
            names["m" + i] = new JsonObject { ["name"] = "m" + i, ["data_creation"] = Date(i), ["id"] = i % 2 == 0 ? "me" : "other", ["rating"] = i * 2 % 3, ["creator_name"] = "c" + i };
            icos["m" + i] = new JsonObject { ["ico"] = Convert.ToBase64String(new byte[i + 1]) };
            datas["m" + i] = new JsonObject { ["data"] = Convert.ToBase64String(new byte[] { 7, (byte)i }) };
        }
        return new JsonObject { ["Names"] = names, ["Icos"] = icos, ["Datas"] = datas };
    }

    /// <summary>
    /// Replaces the whole database, so each test starts from exactly this data under the root key.
    /// </summary>
    void Write(JsonObject data) => File.WriteAllText(DbFile, new JsonObject { ["OpenBase126"] = data }.ToJsonString());

    /// <summary>
    /// Reads the file again on every call, so it sees whatever fireb has written since.
    /// </summary>
    JsonNode Db() => JsonNode.Parse(File.ReadAllText(DbFile))["OpenBase126"];

    /// <summary>
    /// These are the list buttons in their order on screen, taken as a snapshot.
    /// </summary>
    static Transform[] Buttons(Scene scene) => scene.gui.transform.Find("users_mechs/scroll/buttons").Cast<Transform>().ToArray();

    static string[] Names(Scene scene) => Buttons(scene).Select(b => b.Find("name").GetComponent<Text>().text).ToArray();

    [Fact]
    public void Start_FindsTheSceneWithItsWindowsHiddenAndRecordsTheFirstDay()
    {
        var scene = new Scene();

        // Only the name field shows at first, because every window and the mech list start hidden.
        Assert.Equal("sender_nick\n  Panel\n    name: \n", scene.Screen().ReplaceLineEndings("\n"));
        Assert.True(PlayerPrefs.HasKey("LastTime"));
    }

    [Fact]
    public void Browse_ShowsNewestFirstWithIconsAndTrErrForMissingOrBrokenOnes()
    {
        var data = Mechs(3);
        // m1 now has no icon and m0 has an icon that is not Base64; both are expected to fall back
        // to tr_err.
        data["Icos"].AsObject().Remove("m1");
        data["Icos"]["m0"]["ico"] = "not base64!";
        Write(data);
        var scene = new Scene();

        scene.Send("GetMechs");

        Assert.Equal(new[] { "m2", "m1", "m0" }, Names(scene));
        var newest = Buttons(scene)[0];
        // m2's rating is 2 * 2 % 3 = 1.
        Assert.Equal("1", newest.Find("rait").GetComponent<Text>().text);
        Assert.Equal(DateTime.FromBinary(long.Parse(Date(2))).ToString(), newest.Find("img/data").GetComponent<Text>().text);
        Assert.Equal("Created by:c2", newest.Find("creator").GetComponent<Text>().text);
        var icons = Buttons(scene).Select(b => b.Find("Image").GetComponent<Image>().sprite.texture).ToArray();
        // m2's icon is i + 1 = 3 bytes.
        Assert.Equal(3, icons[0].GetRawTextureData().Length);
        Assert.Same(scene.fireb.tr_err, icons[1]);
        Assert.Same(scene.fireb.tr_err, icons[2]);
        Assert.False(scene.Shown("loading_splash"));

        scene.Send("ClearData");
        Assert.False(scene.Shown("users_mechs"));
        Assert.Empty(Buttons(scene));
    }

    [Fact]
    public void Page_GoesByTenAndHidesTheButtonsAtTheEnds()
    {
        // With 25 mechs, the pages are m24 to m15, m14 to m5, and then m4 to m0.
        Write(Mechs(25));
        var scene = new Scene();

        scene.Send("GetMechs");
        Assert.Equal(10, Buttons(scene).Length);
        Assert.False(scene.Shown("users_mechs/left"));
        Assert.True(scene.Shown("users_mechs/right"));

        scene.Send("RightPage");
        Assert.Equal("m14", Names(scene)[0]);
        Assert.Equal(10, Buttons(scene).Length);
        Assert.True(scene.Shown("users_mechs/left"));
        Assert.True(scene.Shown("users_mechs/right"));

        scene.Send("RightPage");
        Assert.Equal(new[] { "m4", "m3", "m2", "m1", "m0" }, Names(scene));
        // Icon sizes are i + 1 bytes, so m4 down to m0 gives 5 down to 1.
        Assert.Equal(new[] { 5, 4, 3, 2, 1 }, Buttons(scene).Select(b => b.Find("Image").GetComponent<Image>().sprite.texture.GetRawTextureData().Length));
        Assert.False(scene.Shown("users_mechs/right"));

        scene.Send("LeftPage");
        Assert.Equal("m14", Names(scene)[0]);
    }

    [Fact]
    public void Sort_ByRatingThenByDate()
    {
        Write(Mechs(3));
        var scene = new Scene();
        scene.Send("GetMechs");

        scene.Send("SortMechsByRating");
        // The ratings are m0 = 0, m1 = 2 and m2 = 1, so the highest comes first.
        Assert.Equal(new[] { "m1", "m2", "m0" }, Names(scene));

        scene.Send("SortMechsByDate");
        Assert.Equal(new[] { "m2", "m1", "m0" }, Names(scene));
    }

    [Fact]
    public void MyMechs_OnlyThoseOfTheIdOrNoBuildingsMess()
    {
        Write(Mechs(5));
        var scene = new Scene();
        scene.Send("GetMechs");

        // Only even indices carry the id "me".
        scene.Send("GetBuildingsByID", "me");
        Assert.Equal(new[] { "m4", "m2", "m0" }, Names(scene));
        Assert.False(scene.Shown("no_buildings_mess"));

        scene.Send("GetBuildingsByID", "nobody");
        Assert.True(scene.Shown("no_buildings_mess"));
        Assert.False(scene.Shown("users_mechs"));
    }

    [Fact]
    public void Load_WritesTheMechAndHandsItToTheCamera()
    {
        Write(Mechs(2));
        var scene = new Scene();
        scene.Send("GetMechs");

        scene.Send("LoadApparat", "m1");

        // The chosen mech's data {7, 1} goes to this fixed file, and the camera's Loading reads it
        // back.
        Assert.Equal(new byte[] { 7, 1 }, File.ReadAllBytes(Save("tempory_user_mech.gn")));
        Assert.Equal("m1", scene.cam.loaded_apparat_name);
        Assert.Equal(new byte[] { 7, 1 }, scene.cam.loaded_data);
        Assert.False(scene.Shown("users_mechs"));

        // After this the file no longer parses, so the next request fails.
        File.WriteAllText(DbFile, "{ broken");
        scene.Send("LoadApparat", "m0");
        Assert.True(scene.Shown("mech_load_error"));
    }

    [Fact]
    public void Rate_WritesAndShowsItOnceThenRefusesTheSecond()
    {
        Write(Mechs(2));
        var scene = new Scene();
        scene.Send("GetMechs");

        // m1's rating goes from 2 to 3 in the file and on its button.
        scene.Send("RatingPluse", "m1");
        Assert.Equal(3, (long)Db()["Names"]["m1"]["rating"]);
        Assert.Equal("3", Buttons(scene).Single(b => b.Find("name").GetComponent<Text>().text == "m1").Find("rait").GetComponent<Text>().text);

        // A second rating on the same day is refused, so m0 stays at 0.
        scene.Send("RatingMinus", "m0");
        Assert.Equal(0, (long)Db()["Names"]["m0"]["rating"]);
        Assert.True(scene.Shown("aready_rate"));
        scene.Send("CloseAlreadyMess");
        Assert.False(scene.Shown("aready_rate"));
    }

    [Fact]
    public void Rate_RefusedAgainAfterARestartTheSameDay_AllowedOnALaterDay()
    {
        Write(Mechs(1));
        // A LastTime of now refuses even the first rating after a restart.
        PlayerPrefs.SetString("LastTime", DateTime.Now.ToBinary().ToString());
        var scene = new Scene();
        scene.Send("GetMechs");
        scene.Send("RatingPluse", "m0");
        Assert.True(scene.Shown("aready_rate"));

        // A LastTime of yesterday allows the rating, and m0 goes from 0 to -1. Quit ends the old
        // scene first, so that the new one starts again.
        PlayerPrefs.SetString("LastTime", DateTime.Now.AddDays(-1).ToBinary().ToString());
        EngineLoop.Quit();
        scene = new Scene();
        scene.Send("GetMechs");
        scene.Send("RatingMinus", "m0");
        Assert.False(scene.Shown("aready_rate"));
        Assert.Equal(-1, (long)Db()["Names"]["m0"]["rating"]);

        // the day is the player's own: west of UTC, a rating late yesterday is on today's UTC date
        Environment.SetEnvironmentVariable("TZ", "Pacific/Honolulu");
        TimeZoneInfo.ClearCachedData();
        // In Honolulu, at UTC-10, 23:00 yesterday is 09:00 UTC today. A comparison by UTC date
        // would refuse this rating, while the player's own date allows it.
        PlayerPrefs.SetString("LastTime", DateTime.Today.AddHours(-1).ToUniversalTime().ToBinary().ToString());
        EngineLoop.Quit();
        scene = new Scene();
        scene.Send("GetMechs");
        scene.Send("RatingPluse", "m0");
        Assert.False(scene.Shown("aready_rate"));
    }

    [Fact]
    public void BanCheck_TellsTheCameraAndShowsBanMessWhenListed()
    {
        // Only the key under Bans names the banned player.
        Write(new JsonObject { ["Bans"] = new JsonObject { ["cheater"] = new JsonObject { ["why"] = new JsonObject { ["day"] = 1 } } } });
        var scene = new Scene();

        // An unlisted name reaches camera_control's BanControl as true.
        scene.Send("CheckBanList", "player");
        Assert.True(scene.cam.can_publish);
        Assert.False(scene.Shown("ban_mess"));

        scene.Send("CheckBanList", "cheater");
        Assert.False(scene.cam.can_publish);
        Assert.True(scene.Shown("ban_mess"));
    }

    [Fact]
    public void Publish_WritesNameIconAndDataUnderTheSendersName()
    {
        // FocusInput shows this saved name in the field before it is typed over.
        PlayerPrefs.SetString("creator_name", "bob");
        var scene = new Scene();
        File.WriteAllBytes(Save("robot.gn"), new byte[] { 1, 2, 3 });
        File.WriteAllBytes(Save("robot.jpg"), new byte[] { 4, 5 });

        scene.Send("FocusInput");
        Assert.Contains("name: bob", scene.Screen());
        scene.Type("alice");
        scene.Send("SetSenderName");
        scene.Send("SetMech", "robot");

        var names = Db()["Names"]["robot"];
        Assert.Equal("robot", (string)names["name"]);
        // Only the length is checked, because the value depends on the clock.
        Assert.Equal(20, ((string)names["data_creation"]).Length);
        Assert.Equal(SystemInfo.deviceUniqueIdentifier, (string)names["id"]);
        // A newly published mech starts at rating 1.
        Assert.Equal(1, (long)names["rating"]);
        Assert.Equal("alice", (string)names["creator_name"]);
        Assert.Equal("BAU=", (string)Db()["Icos"]["robot"]["ico"]);
        Assert.Equal("AQID", (string)Db()["Datas"]["robot"]["data"]);
        Assert.True(scene.Shown("sended"));
        Assert.False(scene.Shown("loading_splash"));
    }

    [Fact]
    public void Publish_TakenNameIsRenamedAndEmptySenderBecomesConstructor()
    {
        Write(Mechs(1));
        var scene = new Scene();
        File.WriteAllBytes(Save("m0.gn"), new byte[] { 1 });
        File.WriteAllBytes(Save("m0.jpg"), new byte[] { 2 });

        scene.Send("SetSenderName");
        scene.Send("SetMech", "m0");

        // The new key begins with m0 and has at least one more character, and both save files are
        // copied under it.
        string renamed = Path.GetFileNameWithoutExtension(Directory.GetFiles(Save(""), "m0?*.gn").Single());
        Assert.True(File.Exists(Save(renamed + ".jpg")));
        // An empty sender name is replaced by one beginning with "constructor", and the existing
        // m0 keeps its creator.
        Assert.StartsWith("constructor", (string)Db()["Names"][renamed]["creator_name"]);
        Assert.Equal("c0", (string)Db()["Names"]["m0"]["creator_name"]);
        Assert.Equal("AQ==", (string)Db()["Datas"][renamed]["data"]);
    }

    [Fact]
    public void Publish_FailedWriteDeletesWhatItWrote()
    {
        var scene = new Scene();
        // 8 MiB of data is over 11 million characters in Base64, which is above the 10 MiB write
        // limit, so the data write fails.
        File.WriteAllBytes(Save("huge.gn"), new byte[8 * 1024 * 1024]);
        File.WriteAllBytes(Save("huge.jpg"), new byte[] { 1 });

        scene.Send("SetSenderName");
        scene.Send("SetMech", "huge");

        Assert.True(scene.Shown("connect_error"));
        // The entries already written for this mech are removed again.
        Assert.Null(Db()["Names"]["huge"]);
        Assert.Null(Db()["Icos"]["huge"]);
        Assert.Null(Db()["Datas"]["huge"]);
    }

    [Fact]
    public void ConnectionErrors_ShowConnectErrorWhichItsButtonCloses()
    {
        Write(Mechs(1));
        var scene = new Scene();
        scene.Send("GetMechs");
        // The list was loaded first, so every job below meets the broken file.
        File.WriteAllText(DbFile, "{ broken");

        foreach (var (message, argument) in new[] { ("GetMechs", null), ("GetBuildingsByID", "me"), ("RatingPluse", "m0"), ("CheckBanList", "me"), ("SetMech", "robot") })
        {
            scene.Send(message, argument);
            Assert.True(scene.Shown("connect_error"), message);
            // Each failure must also hide the loading window, whatever job caused it.
            Assert.False(scene.Shown("loading_splash"), message);
            scene.Send("CloseConnectError");
            Assert.False(scene.Shown("connect_error"), message);
        }
    }
}
