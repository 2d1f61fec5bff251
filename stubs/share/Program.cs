// Stand-in of the share-page server: dotnet run --project stubs/share -- FOLDER PORT
// listens on 127.0.0.1:PORT. /s/NAME and /spheres/NAME answer a page that links the picture
// FOLDER/NAME.jpg as its equirectangular image, when that file exists; /files/NAME.jpg answers the
// file; anything else is 404.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

public static class ShareServer {
    public static void Main(string[] args) {
        string folder = args[0];
        string site = "http://127.0.0.1:" + args[1] + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(site);
        listener.Start();
        Console.WriteLine("Serving " + folder + " at " + site);
        while (true) {
            HttpListenerContext context = listener.GetContext();
            string path = context.Request.Url.AbsolutePath;
            Match page = Regex.Match(path, "^/(s|spheres)/([^/]+)$");
            Match file = Regex.Match(path, "^/files/([^/]+)\\.jpg$");
            string name = page.Success ? page.Groups[2].Value : file.Success ? file.Groups[1].Value : "";
            string picture = Path.Combine(folder, name + ".jpg");
            byte[] body = new byte[0];
            if (name == "" || !File.Exists(picture)) {
                context.Response.StatusCode = 404;
            } else if (page.Success) {
                body = Encoding.UTF8.GetBytes("<html><body><form><input type=\"hidden\" name=\"equirectanglar\" value=\""
                                              + site + "files/" + name + ".jpg\"></form></body></html>");
                context.Response.ContentType = "text/html";
            } else {
                body = File.ReadAllBytes(picture);
                context.Response.ContentType = "image/jpeg";
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
