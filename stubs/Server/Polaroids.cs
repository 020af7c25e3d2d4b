// Stand-in for the game server's polaroid store (written for this project): POST
// /gamebackend.example/ab-server/polaroids/upload, a multipart form with the image ("polaroid"),
// its extension ("ext") and the player ("user"), keeps the image and answers its URL as text. An
// image larger than MaxPolaroidBytes (setting GAME_SERVER_POLAROID_MAX_BYTES, default 5 MB) is
// refused (413), a form lacking a part 400. The request's ?sig= is not checked.
using System;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    public sealed partial class GameServer
    {
        /// <summary>The largest polaroid image kept, in bytes.</summary>
        public long MaxPolaroidBytes { get; set; } = long.Parse(Setting("GAME_SERVER_POLAROID_MAX_BYTES") ?? "5000000");

        /// <summary>The polaroids kept, by file name: the uploading player and the image.</summary>
        public ConcurrentDictionary<string, (string user, byte[] image)> Polaroids { get; } = new ConcurrentDictionary<string, (string, byte[])>();

        void MapPolaroidRoutes()
        {
            app.MapPost(Backend + "/polaroids/upload", async (HttpRequest request) =>
            {
                if (!request.HasFormContentType) return Results.BadRequest();
                var form = await request.ReadFormAsync();
                var file = form.Files["polaroid"];
                string ext = form["ext"], user = form["user"];
                if (file == null || file.Length == 0 || string.IsNullOrEmpty(user) || (ext != "jpg" && ext != "png")) return Results.BadRequest();
                if (file.Length > MaxPolaroidBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                var image = new MemoryStream();
                await file.CopyToAsync(image);
                var name = Guid.NewGuid().ToString("N") + "." + ext;
                Polaroids[name] = (user, image.ToArray());
                return Results.Text("https://gamebackend.example/ab-server/polaroids/" + name);
            });
        }
    }
}
