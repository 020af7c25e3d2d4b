// Stand-in for the receipt key-value service that the purchase verifier posts to (written for
// this project). Like a licence server's stand-in it vouches for no purchase: a receipt check
// (POST /kvs.receipts.example/kvs/skireceipt_<transaction>, a JSON body with ttm-sig, ttm-device
// and receipt-data) is answered 403, unverified; a check lacking those is answered 400.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    public sealed partial class GameServer
    {
        void MapReceiptRoutes()
        {
            app.MapPost("/kvs.receipts.example/kvs/{key}", async (string key, HttpRequest request) =>
            {
                JsonElement body;
                try { body = (await JsonDocument.ParseAsync(request.Body)).RootElement; }
                catch (JsonException) { return Results.BadRequest(); }
                bool wellFormed = key.StartsWith("skireceipt_") && body.ValueKind == JsonValueKind.Object
                    && body.TryGetProperty("ttm-sig", out _) && body.TryGetProperty("ttm-device", out _) && body.TryGetProperty("receipt-data", out _);
                if (!wellFormed) return Results.BadRequest();
                return Results.Json(new { status = "unverified", transaction_id = key.Substring("skireceipt_".Length) }, statusCode: 403);
            });
        }
    }
}
