using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BeldeMex.Services;

/// A player's skin: the decoded image and whether it uses the slim arm model.
/// One request per name; the bitmap and the head cut from it are shared.
public sealed record Skin(BitmapSource Bitmap, bool Slim);

public sealed class Skins
{
    HttpClient http;
    const int MaxBytes = 8 * 1024 * 1024;

    readonly Dictionary<string, Task<Skin?>> _cache = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, ImageSource> _faces = new(StringComparer.OrdinalIgnoreCase);

    public Skins(HttpClient http) => this.http = http;

    public Task<Skin?> GetAsync(string username)
    {
        // A name maps to one shared task, so concurrent callers reuse the same request; a finished
        // task that gave null is replaced, so a failed load is retried on the next call.
        if (!_cache.TryGetValue(username, out var task)
            || (task.IsCompleted && task.Result == null))
            task = _cache[username] = LoadAsync(username);
        return task;
    }

    /// The head: the face drawn at 8×8 with its outer layer drawn at 9×9 around it,
    /// half a pixel larger on each side, nearest-neighbour. Frozen and cached per name.
    public async Task<ImageSource?> GetFaceAsync(string username)
    {
        if (_faces.TryGetValue(username, out var cached)) return cached;
        if (await GetAsync(username) is not { } skin) return null;
        // A 64-wide skin gives scale 1 and a 128-wide skin gives scale 2, so a face at (8,8) is
        // read from (16,16) with size 16×16 at scale 2.
        int scale = skin.Bitmap.PixelWidth / 64;
        // The face rows end at 16 pixels times the scale; a shorter image would make the crops
        // fail.
        if (skin.Bitmap.PixelHeight < 16 * scale) return null;
        var face = new DrawingGroup();
        RenderOptions.SetBitmapScalingMode(face, BitmapScalingMode.NearestNeighbor);
        using (var dc = face.Open())
        {
            // The 8×8 face is offset by half a pixel so the 9×9 outer layer drawn over it
            // overhangs evenly on every side.
            dc.DrawImage(Crop(skin.Bitmap, 8,  8, scale), new Rect(0.5, 0.5, 8, 8));
            dc.DrawImage(Crop(skin.Bitmap, 40, 8, scale), new Rect(0, 0, 9, 9));
        }
        // Freezing makes the drawing read-only, so the cached image can be shared across uses.
        face.Freeze();
        var image = new DrawingImage(face);
        image.Freeze();
        return _faces[username] = image;
    }

    static CroppedBitmap Crop(BitmapSource skin, int x, int y, int scale)
    {
        var crop = new CroppedBitmap(skin, new Int32Rect(x * scale, y * scale, 8 * scale, 8 * scale));
        crop.Freeze();
        return crop;
    }

    /// The player's texture entries by name, then the skin image itself, read in chunks
    /// and capped at MaxBytes. Null on any failure.
    async Task<Skin?> LoadAsync(string username)
    {
        // One fifteen-second budget covers both requests and the whole download.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var token = timeout.Token;
        try
        {
            var textures = await http.GetFromJsonAsync<Dictionary<string, SkinTexture>>(
                $"{LauncherApi.ApiBaseUrl}/skins/{Uri.EscapeDataString(username)}", token);
            if (textures == null || !textures.TryGetValue("SKIN", out var texture) || texture.Url == null)
                return null;

            using var response = await http.GetAsync(texture.Url, token);
            if (!response.IsSuccessStatusCode) return null;
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var bytes = new MemoryStream();
            var chunk = new byte[81_920];
            int read;
            // Bytes are counted as they arrive, so an oversized body stops the read past 8 MB
            // whatever length the server declares.
            while ((read = await stream.ReadAsync(chunk, token)) > 0)
            {
                bytes.Write(chunk, 0, read);
                if (bytes.Length > MaxBytes) return null;
            }

            // The decoder reads from the current position, so the stream is rewound after writing.
            bytes.Position = 0;
            var decoded = new BitmapImage();
            decoded.BeginInit();
            decoded.StreamSource = bytes;
            // OnLoad decodes everything during EndInit, so the image does not need the stream that
            // is disposed when this method returns.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.EndInit();
            decoded.Freeze();
            // Only 64- or 128-wide images at least 64 high are kept; GetFaceAsync derives its
            // scale from the width.
            if (decoded.PixelWidth is not (64 or 128) || decoded.PixelHeight < 64)
                return null;
            bool slim = texture.Metadata != null
                && texture.Metadata.TryGetValue("model", out var model) && model == "slim";
            return new Skin(decoded, slim);
        }
        catch { return null; }
    }

    /// One texture entry: its image URL and optional metadata such as the arm model.
    sealed record SkinTexture(string Url, Dictionary<string, string>? Metadata = null);
}
