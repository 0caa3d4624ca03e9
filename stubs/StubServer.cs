// A stand-in for the TalroLin website's agent API, which can't be had here: it answers the routes
// that TalroLinAgent/src/Services/TalroLinApi.cs calls, plus the one route a guest's join needs,
// and keeps everything in memory. A restart forgets every device, which is how a revoked device is
// tried. Face matching is not rebuilt: the dashboard's face and match counts come from the guests.
using System.Security.Cryptography;
using System.Text;
using TalroLin.Contracts;

namespace TalroLin.Stub;

public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5180");
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var state = new StubState(builder.Configuration["account"] ?? "Demo Studio");
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        // Every agent route but pairing needs the token of a paired device.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path;
            var header = ctx.Request.Headers.Authorization.ToString();
            if (path.StartsWithSegments("/api/agent") && path != "/api/agent/pair"
                && !(header.StartsWith("Bearer ") && state.IsDevice(header["Bearer ".Length..])))
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        var api = app.MapGroup("/api/agent");
        api.MapPost("/pair", (PairRequest req) =>
            state.Pair(req.Code) is { } paired ? Results.Ok(paired) : Results.BadRequest("That code is wrong or already used."));
        api.MapGet("/ping", () => Results.Ok(new { ok = true }));
        api.MapGet("/dashboard", () => state.Dashboard());
        api.MapGet("/events", () => state.Events());
        api.MapPost("/events", (CreateEventRequest req) =>
            string.IsNullOrWhiteSpace(req.Name) ? Results.BadRequest("An event needs a name.") : Results.Ok(state.CreateEvent(req)));
        api.MapPost("/events/{id:guid}/status", (Guid id, string status) =>
            status is not ("Draft" or "Live" or "Archived") ? Results.BadRequest("Unknown status.")
            : state.SetStatus(id, status) ? Results.NoContent() : Results.NotFound());
        api.MapGet("/events/{id:guid}/photos", (Guid id) => state.Photos(id) is { } list ? Results.Ok(list) : Results.NotFound());
        api.MapGet("/events/{id:guid}/guests", (Guid id) => state.Guests(id) is { } list ? Results.Ok(list) : Results.NotFound());
        api.MapGet("/photos/{id:guid}/thumb", (Guid id) =>
            state.Image(id) is { } image ? Results.File(image.Bytes, image.ContentType) : Results.NotFound());
        api.MapDelete("/photos/{id:guid}", (Guid id) => state.DeletePhotos([id]) == 1 ? Results.NoContent() : Results.NotFound());
        api.MapPost("/photos/delete", (DeletePhotosRequest req) => new DeletePhotosResponse(state.DeletePhotos(req.Ids)));
        api.MapPost("/events/{id:guid}/photos", async (Guid id, HttpRequest request) =>
        {
            if (!request.HasFormContentType) return Results.BadRequest("Send the photo as multipart form data.");
            var form = await request.ReadFormAsync();
            if (form.Files["file"] is not { } file) return Results.BadRequest("No file.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            if (ImageType(bytes) is not { } contentType) return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            if (!string.Equals(form["contentHash"].ToString(), hash, StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest("contentHash does not match the file.");
            return state.AddPhoto(id, hash, bytes, contentType) is { } uploaded ? Results.Ok(uploaded) : Results.NotFound();
        });

        // Guests join an event on the website, not through the agent, so this route needs no device.
        app.MapPost("/api/events/{id:guid}/guests", (Guid id, GuestJoin join) =>
            state.Join(id, join) is { } guest ? Results.Ok(guest) : Results.NotFound());
        return app;
    }

    /// <summary>The image type that a file's first bytes show, or null when it is not an image.</summary>
    private static string? ImageType(byte[] b)
    {
        bool At(int offset, string ascii) => b.Length >= offset + ascii.Length
            && b.AsSpan(offset, ascii.Length).SequenceEqual(Encoding.Latin1.GetBytes(ascii));
        if (At(0, "\xFF\xD8\xFF")) return "image/jpeg";
        if (At(0, "\x89PNG")) return "image/png";
        if (At(0, "RIFF") && At(8, "WEBP")) return "image/webp";
        if (At(0, "II*\0") || At(0, "MM\0*")) return "image/tiff";
        if (At(4, "ftyp")) return "image/heic";
        return null;
    }
}

public record GuestJoin(string? DisplayName, string? Phone, bool Consented, bool HasSelfie);

/// <summary>The stand-in's whole state: one account, its paired devices, events, photos and guests.</summary>
public sealed class StubState(string accountName)
{
    private sealed record Event(Guid Id, string Name, string Slug, DateOnly? Date, string Status);
    private sealed record Photo(Guid Id, Guid EventId, string Hash, byte[] Bytes, string ContentType, DateTime CreatedAt);
    private sealed record Guest(Guid EventId, GuestDto Dto);

    private readonly object _gate = new();
    private readonly HashSet<string> _tokens = [];
    private readonly List<Event> _events = [];
    private readonly List<Photo> _photos = [];
    private readonly List<Guest> _guests = [];
    private string _code = NewCode();

    /// <summary>The one-time code that the website's "Pair a device" would show now.</summary>
    public string PairingCode { get { lock (_gate) return _code; } }

    private static string NewCode()
    {
        var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8).Insert(4, "-");
        Console.WriteLine($"Pairing code: {code}");
        return code;
    }

    public bool IsDevice(string token) { lock (_gate) return _tokens.Contains(token); }

    public PairResponse? Pair(string? code)
    {
        lock (_gate)
        {
            if (!string.Equals(code?.Trim(), _code, StringComparison.OrdinalIgnoreCase)) return null;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _tokens.Add(token);
            _code = NewCode();
            return new PairResponse(Guid.NewGuid(), token, accountName);
        }
    }

    public DashboardDto Dashboard()
    {
        lock (_gate)
            return new DashboardDto(_events.Count(e => e.Status == "Live"), _photos.Count,
                _guests.Count(g => g.Dto.HasSelfie && g.Dto.Consented), _guests.Count(g => g.Dto.HasSelfie));
    }

    public List<EventDto> Events() { lock (_gate) return _events.Select(ToDto).ToList(); }

    private EventDto ToDto(Event e) => new(e.Id, e.Name, e.Slug, e.Date, e.Status,
        _photos.Count(p => p.EventId == e.Id), _guests.Count(g => g.EventId == e.Id));

    /// <summary>Creates a live event, or hands back an open one of the same name on the same date.</summary>
    public EventDto CreateEvent(CreateEventRequest req)
    {
        lock (_gate)
        {
            var name = req.Name.Trim();
            bool Same(Event e) => e.Date == req.Date && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase);
            var ev = _events.FirstOrDefault(e => e.Status != "Archived" && Same(e));
            if (ev is null)
            {
                var slug = string.Join('-', new string(name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : ' ').ToArray())
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries));
                // The id comes from the name, the date and how many such events there are, so the same
                // event created again after a restart has its old id, and photos that the agent kept
                // queued for it can still go up.
                var key = $"{name.ToLowerInvariant()}|{req.Date}|{_events.Count(Same)}";
                ev = new Event(new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(key))[..16]), name, slug, req.Date, "Live");
                _events.Insert(0, ev);
            }
            return ToDto(ev);
        }
    }

    public bool SetStatus(Guid id, string status)
    {
        lock (_gate)
        {
            var i = _events.FindIndex(e => e.Id == id);
            if (i < 0) return false;
            _events[i] = _events[i] with { Status = status };
            return true;
        }
    }

    public List<PhotoDto>? Photos(Guid eventId)
    {
        lock (_gate)
            return _events.Any(e => e.Id == eventId)
                ? _photos.Where(p => p.EventId == eventId).Select(p => new PhotoDto(p.Id, "Ready", "Agent", p.CreatedAt)).Reverse().ToList()
                : null;
    }

    public List<GuestDto>? Guests(Guid eventId)
    {
        lock (_gate)
            return _events.Any(e => e.Id == eventId) ? _guests.Where(g => g.EventId == eventId).Select(g => g.Dto).ToList() : null;
    }

    public GuestDto? Join(Guid eventId, GuestJoin join)
    {
        lock (_gate)
        {
            if (!_events.Any(e => e.Id == eventId)) return null;
            var guest = new GuestDto(Guid.NewGuid(), join.DisplayName, join.Phone, join.Consented, join.HasSelfie, DateTime.UtcNow);
            _guests.Add(new Guest(eventId, guest));
            return guest;
        }
    }

    public (byte[] Bytes, string ContentType)? Image(Guid photoId)
    {
        lock (_gate)
            return _photos.FirstOrDefault(p => p.Id == photoId) is { } p ? (p.Bytes, p.ContentType) : null;
    }

    public int DeletePhotos(IReadOnlyList<Guid> ids)
    {
        lock (_gate) return _photos.RemoveAll(p => ids.Contains(p.Id));
    }

    /// <summary>Stores a photo; the same bytes again in the same event answer Duplicate and store nothing.</summary>
    public UploadResponse? AddPhoto(Guid eventId, string hash, byte[] bytes, string contentType)
    {
        lock (_gate)
        {
            if (!_events.Any(e => e.Id == eventId)) return null;
            if (_photos.FirstOrDefault(p => p.EventId == eventId && p.Hash == hash) is { } existing)
                return new UploadResponse(existing.Id, true);
            var photo = new Photo(Guid.NewGuid(), eventId, hash, bytes, contentType, DateTime.UtcNow);
            _photos.Add(photo);
            return new UploadResponse(photo.Id, false);
        }
    }
}
