// Stand-in of Unity's WWW: a real HTTP GET that runs while the frames go on and, as in Unity, is
// done at the earliest in the next frame. A request that fails, or is answered with an error
// status, leaves text and bytes empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine {

public class WWW {
    static readonly HttpClient client = new HttpClient();
    readonly Task request;
    readonly int frame = Player.frame;
    long received;
    long length;
    byte[] data = new byte[0];
    public readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>();

    public WWW(string url) { request = Get(url); }

    async Task Get(string url) {
        try {
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers.Concat(response.Content.Headers)) {
                    responseHeaders[header.Key.ToUpperInvariant()] = string.Join(", ", header.Value);
                }
                response.EnsureSuccessStatusCode();
                length = response.Content.Headers.ContentLength ?? 0;
                Stream body = await response.Content.ReadAsStreamAsync();
                MemoryStream copy = new MemoryStream();
                byte[] chunk = new byte[16384];
                int n;
                while ((n = await body.ReadAsync(chunk, 0, chunk.Length)) > 0) {
                    copy.Write(chunk, 0, n);
                    received += n;
                }
                data = copy.ToArray();
            }
        } catch (Exception) {
        }
    }

    public bool isDone { get { return Player.frame > frame && request.IsCompleted; } }
    public float progress { get { return isDone ? 1 : length > 0 ? (float)received / length : 0; } }
    public byte[] bytes { get { return data; } }
    public string text { get { return Encoding.UTF8.GetString(data); } }
}

}
