// Each job of the viewer through the scene that example/ builds, typed as a user types it, then the
// rules the jobs rest on.
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SkiaSharp;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ViewerTests {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty temporary
    /// folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    // Builds the scene, types the lines and returns the screens printed after each.
    static string[] Play(params string[] lines) {
        // Build starts with Player.Reset, so the static world left by an earlier test is cleared;
        // the tests share that state, which is why parallel runs are off.
        Scene.Build();
        StringWriter output = new StringWriter();
        Player.Run(new StringReader(string.Join("\n", lines)), output);
        // Each printed screen begins with "time ", so splitting on it gives one screen per typed
        // line, and screens[i] is the state after line i; the empty piece before the first screen
        // is dropped.
        return output.ToString().Split("time ", StringSplitOptions.RemoveEmptyEntries);
    }

    // A width×width/2 JPEG whose big-endian EXIF data holds the zenith entry (tag 3, SRATIONAL,
    // count 2) right after a SHORT entry whose value field ends in a zero byte.
    string Picture(string name, int width, int zenithX10, int zenithY10) {
        // The image is blank, so only its size matters: width 64 gives 64x32, which the tests see
        // as "texture 64x32".
        byte[] jpeg = new SKBitmap(width, width / 2).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        byte[] exif = { 0xFF, 0xE1, 0, 62, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
                        (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 2,
                        0, 1, 0, 3, 0, 0, 0, 1, 1, 0, 0, 0,
                        0, 3, 0, 10, 0, 0, 0, 2, 0, 0, 0, 38, 0, 0, 0, 0 };
        MemoryStream file = new MemoryStream();
        // Writing the two-byte JPEG start-of-image marker first puts the EXIF segment straight
        // after it, as the file's first segment.
        file.Write(jpeg, 0, 2);
        file.Write(exif);
        // The zenith is two big-endian SRATIONALs, each over 10: a zenithX10 of 100 becomes 10
        // degrees, which an opened picture shows as sphere (10.0, ...).
        foreach (int value in new[] { zenithX10, 10, zenithY10, 10 }) {
            byte[] word = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(word, value);
            file.Write(word);
        }
        file.Write(jpeg, 2, jpeg.Length - 2);
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, file.ToArray());
        return path;
    }

    // Starts the built example with these arguments and returns its first screen.
    static string Start(params string[] args) {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // Runs the example assembly copied beside the tests in a separate process, so the
        // arguments reach its real command line.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (string arg in args) {
            start.ArgumentList.Add(arg);
        }
        using (Process viewer = Process.Start(start)) {
            viewer.StandardInput.WriteLine("wait 0.02");
            // Closing standard input makes ReadLine return null after one frame, so Run ends, the
            // process exits and ReadToEnd can return.
            viewer.StandardInput.Close();
            return viewer.StandardOutput.ReadToEnd();
        }
    }

    [Fact]
    public void OpensThePictureNamedOnTheCommandLine() {
        // With no picture argument no texture is loaded; with a picture path the 64-wide file
        // opens and its stored zenith of 10 shows as the x angle.
        Assert.Contains("sphere (0.0, 90.0, 0.0) texture none", Start("-logfile"));
        Assert.Contains("sphere (10.0, 90.0, 0.0) texture 64x32", Start("-logfile", "x.log", Picture("a.jpg", 64, 100, 0)));
    }

    [Fact]
    public void AxesTurnTheViewResetBringsItBackAndTheFileWindowHoldsIt() {
        string[] screens = Play("axis Horizontal 1", "wait 1", "axis Horizontal 0", "button Reset",
                                "click", "click Open File Browser", "axis Vertical 1", "wait 1");
        // Horizontal 1 held for 1 + 50 frames turns y from 90 to 8.4, which is 1.6 degrees a
        // frame; the third line already holds the axis at 0.
        Assert.Contains("sphere (0.0, 8.4, 0.0)", screens[2]);
        Assert.Contains("sphere (0.0, 90.0, 0.0)", screens[3]);
        // While the file window is open, the Vertical axis held for 50 frames leaves the sphere
        // where Reset put it.
        Assert.Contains("sphere (0.0, 90.0, 0.0)", screens[7]);
    }

    [Fact]
    public void ZoomPassesThroughThreeBandsAndStopsAtTheEnds() {
        string[] screens = Play("wait 0.02", "axis Zoom 1", "wait 1", "axis Zoom -1", "wait 0.3", "wait 2");
        // Zoom 1 for 51 frames reaches its narrow end at fov 11.3; zoom -1 then widens the view
        // and pulls the camera back, and it stops at fov 145.2 and depth -20.
        Assert.Contains("fov 36.0 depth 0.0", screens[0]);
        Assert.Contains("fov 11.3 depth 0.0", screens[2]);
        Assert.Contains("depth -10.4", screens[4]);
        Assert.Contains("fov 145.2 depth -20.0", screens[5]);
    }

    [Fact]
    public void AClickOpensTheMenuAndCloseShutsIt() {
        string[] screens = Play("click", "click Close", "wait 0.02");
        Assert.Contains("Button (670, 305, 70, 20) Close", screens[0]);
        // The cursor is drawn at the mouse position that Reset puts at the screen centre, 1280/2
        // by 720/2.
        Assert.Contains("Texture (640, 360, 36, 36) Cursor", screens[0]);
        // After Close and one more frame, no button at all is drawn.
        Assert.DoesNotContain("Button", screens[2]);
    }

    [Fact]
    public void TheFileWindowOpensThePickedPictureAndCancelShutsIt() {
        Picture("a.jpg", 64, 0, 0);
        Picture("b.jpg", 32, 0, 0);
        string[] screens = Play("click", "click Open File Browser", "type " + folder + "/", "click b.jpg", "click Open",
                                "click", "click Open File Browser", "click Cancel", "axis Horizontal 1");
        // Files are listed in ordinal order, 25 apart, so b.jpg takes the row after a.jpg.
        Assert.Contains("Button (500, 240, 280, 22) b.jpg", screens[2]);
        // Opening b.jpg, 32 wide, gives a 32x16 texture.
        Assert.Contains("texture 32x16", screens[4]);
        // One frame at Horizontal 1 turns y by 1.6, to 88.4, so after Cancel the view responds
        // again and no window box is drawn.
        Assert.Contains("sphere (0.0, 88.4, 0.0)", screens[8]);
        Assert.DoesNotContain("Box", screens[8]);
    }

    [Fact]
    public void NextAndPrevStepThroughTheFolderSkippingFilteredFilesAndWrapping() {
        // c.jpg has no EXIF data, and b.txt fails the extension filter, so Next goes from a to c.
        File.WriteAllBytes(Path.Combine(folder, "c.jpg"), new SKBitmap(32, 16).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
        File.WriteAllText(Path.Combine(folder, "b.txt"), "not a picture");
        string[] screens = Play("click", "click Open File Browser", "type " + Picture("a.jpg", 64, 100, 0), "click Open",
                                "button Next", "button Next", "click", "click <<Prev (z)");
        // c.jpg brings x back to 0, since it holds no zenith.
        Assert.Contains("sphere (0.0, 90.0, 0.0) texture 32x16", screens[4]);
        // A second Next wraps round to a.jpg.
        Assert.Contains("texture 64x32", screens[5]);
        // Prev from a.jpg wraps backwards to c.jpg.
        Assert.Contains("texture 32x16", screens[7]);
    }

    [Fact]
    public void SaveThisPictureWritesTheOffScreenViewAsAJpeg() {
        string saved = Path.Combine(folder, "view.jpg");
        // The one-second wait gives the saving coroutine its frames; the stub camera renders
        // black, so only the size of the saved JPEG is checked.
        Play("click", "click Save This Picture", "type " + saved, "click Save", "wait 1");
        SKImageInfo info = SKCodec.Create(saved).Info;
        Assert.Equal(2048, info.Width);
        Assert.Equal(1436, info.Height);
    }

    [Fact]
    public void ZenithAdjustmentSavesTheNewZenithIntoTheFile() {
        string picture = Picture("a.jpg", 64, 100, 0);
        long length = new FileInfo(picture).Length;
        // wait 0.2 is round(0.2 / 0.02) = 10 frames; with the axis line's own frame that makes 11
        // frames at 1.6, taking x from 10 to 27.6.
        string[] screens = Play("click", "click Open File Browser", "type " + picture, "click Open",
                                "button Zenith", "axis Horizontal 1", "wait 0.2", "axis Horizontal 0", "click Save", "button Next");
        Assert.Contains("Box (390, 210, 250, 30) Zenith adjustment mode", screens[4]);
        // Next wraps round to the same file and reads 27.6 back from it, so the new zenith was
        // stored in the file.
        Assert.Contains("sphere (27.6, 90.0, 0.0)", screens[9]);
        // An unchanged length shows that the zenith value was overwritten in place, not inserted.
        Assert.Equal(length, new FileInfo(picture).Length);
    }

    [Fact]
    public void FullscreenButtonToggles() {
        string[] screens = Play("button Fullscreen", "button Fullscreen");
        Assert.Contains("fullScreen True", screens[0]);
        Assert.Contains("fullScreen False", screens[1]);
    }

    [Fact]
    public void ExitQuitsThePlayer() {
        // Exit sets quit during its frame, so the loop prints that screen and then stops before
        // reading "wait 1".
        Assert.Equal(2, Play("click", "click Exit", "wait 1").Length);
    }

    [Fact]
    public void AHeadsetDrawsEachElementOncePerEyeAndKeepsTheZoom() {
        // The OVRDevice stub reads this variable, so one sensor turns the headset mode on.
        Environment.SetEnvironmentVariable("OVR_SENSOR_COUNT", "1");
        try {
            string[] screens = Play("click", "axis Zoom 1", "wait 0.2", "click Open File Browser", "wait 0.02");
            // In headset mode every menu element is drawn twice, once for each eye.
            Assert.Equal(2, screens[0].Split("Close").Length - 1);
            Assert.Equal(2, screens[0].Split("Cursor").Length - 1);
            // With a headset the Zoom axis leaves fov at 60 and depth at 0.
            Assert.Contains("fov 60.0 depth 0.0", screens[2]);
            // The file window is drawn again, shifted by OculusOffset, so its title appears twice.
            Assert.Equal(2, screens[4].Split("Open file").Length - 1);
        } finally {
            // Cleared in finally so that later tests run without a headset even when an assertion
            // fails.
            Environment.SetEnvironmentVariable("OVR_SENSOR_COUNT", null);
        }
    }

    // Starts the share-page stand-in on a free port of this machine, serving the test's folder.
    string ShareSite() {
        // The player loop holds the test thread; the server and the downloads need pool threads at once.
        ThreadPool.SetMinThreads(8, 8);
        // Binding port 0 makes the system pick a free port, which is read and then released for
        // the server to take.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();
        // A background thread, so the endless serving loop does not keep the test process alive.
        new Thread(() => ShareServer.Main(new[] { folder, port })) { IsBackground = true }.Start();
        // Polls for up to 100 × 50 ms, five seconds, until the listener accepts a connection.
        for (int tries = 0; tries < 100; tries++) {
            try {
                new TcpClient("127.0.0.1", int.Parse(port)).Dispose();
                break;
            } catch (SocketException) {
                Thread.Sleep(50);
            }
        }
        return "http://127.0.0.1:" + port;
    }

    [Fact]
    public void LoadFetchesASharePageAndItsPictureOrShowsError() {
        Picture("1.jpg", 64, 100, 0);
        string site = ShareSite();
        string[] screens = Play("click", "type " + site + "/s/1", "click Load", "wait 0.5", "wait 1",
                                "click", "type " + site + "/s/9", "click Load", "wait 0.5", "wait 2");
        // After 25 frames the page has been read and the picture download is still being reported
        // at 0%.
        Assert.Contains("Fetching equirectanglar(0%)...", screens[3]);
        // The picture served for code 1 arrives with its zenith of 10.
        Assert.Contains("sphere (10.0, 90.0, 0.0) texture 64x32", screens[4]);
        // Code 9 has no file, so the server answers 404, the stub WWW leaves its text empty, and
        // the menu shows ERROR.
        Assert.Contains("ERROR", screens[8]);
        Assert.DoesNotContain("Box", screens[9]);
    }

    [Fact]
    public void NextOnASharePageFetchesTheNextCodeAndZenithOffersNoSave() {
        Picture("1.jpg", 64, 0, 0);
        Picture("2.jpg", 32, 0, 0);
        string site = ShareSite();
        string[] screens = Play("click", "type " + site + "/s/1", "click Load", "wait 1.5", "button Next", "wait 1.5", "button Zenith");
        // Next steps the share address from /s/1 to /s/2 and fetches that page first.
        Assert.Contains("Fetching html...", screens[4]);
        Assert.Contains("texture 32x16", screens[5]);
        Assert.Contains("Zenith adjustment mode", screens[6]);
        // A downloaded picture has no local file, so zenith mode draws no Save button.
        Assert.DoesNotContain("Save", screens[6]);
    }

    [Fact]
    public void ShareAddressesStepByNumberOrInBase62() {
        GUItext menu = new GUItext();
        // /spheres/ codes step as decimal numbers, and a step below 1 leaves 1 in place.
        Assert.Equal("http://h/spheres/8", menu.get_nexturl("http://h/spheres/7", 1));
        Assert.Equal("http://h/spheres/1", menu.get_nexturl("http://h/spheres/1", -1));
        // /s/ codes step in base 62 with z as the highest digit, so z + 1 carries to 10 and 1 - 1
        // gives 0.
        Assert.Equal("http://h/s/10", menu.get_nexturl("http://h/s/z", 1));
        Assert.Equal("http://h/s/z", menu.get_nexturl("http://h/s/10", -1));
        Assert.Equal("http://h/s/0", menu.get_nexturl("http://h/s/1", -1));
        Assert.Equal("http://h/s/A00001", menu.get_nexturl("http://h/s/A00000", 1));
        // A code with a character outside the digits gives an empty address.
        Assert.Equal("", menu.get_nexturl("http://h/s/a-b", 1));
        // A bare code is expanded to a full share address, and a full address is kept as it is.
        Assert.Equal("https://theta360.com/s/abc", menu.ExtractURL("abc"));
        Assert.Equal("http://h/s/1", menu.ExtractURL("http://h/s/1"));
    }

    [Fact]
    public void TheZenithEntryIsFoundAfterAZeroByteAndRefusedWhenAbsentOrOutOfReach() {
        GUItext menu = new GUItext();
        int[] entry = { 0, 3, 0, 10, 0, 0, 0, 2 };
        // The eight entry bytes start at index 2, after the zero byte, and 10 is returned, the
        // index just past them.
        Assert.Equal(10, menu.find_data(new byte[] { 1, 0, 0, 3, 0, 10, 0, 0, 0, 2, 0, 0 }, entry));
        // The last byte differs, so no match is found and -1 is returned.
        Assert.Equal(-1, menu.find_data(new byte[] { 0, 3, 0, 10, 0, 0, 0, 3 }, entry));
        // Here the entry starts at index 0 with no zero byte ahead of it, and the array ends four
        // bytes later; -1 comes back and zenith_x_pos reads -1.
        Assert.Equal(-1, menu.setSphereZenith(new GameObject("PanoramaSphere"), new byte[] { 0, 3, 0, 10, 0, 0, 0, 2, 0, 0, 1, 0 }));
        Assert.Equal(-1, menu.zenith_x_pos);
    }
}
