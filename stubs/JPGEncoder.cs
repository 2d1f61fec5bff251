// Replacement of the JPGEncoder script: encodes a texture's pixels as a JPEG through SkiaSharp.
using SkiaSharp;
using UnityEngine;

public class JPGEncoder {
    public bool isDone;
    readonly byte[] bytes;

    public JPGEncoder(Texture2D texture, float quality) {
        using (SKData data = texture.bitmap.Encode(SKEncodedImageFormat.Jpeg, (int)quality)) {
            bytes = data.ToArray();
        }
        isDone = true;
    }

    public byte[] GetBytes() { return bytes; }
}
