/*
 * Immutable records exchanged with the API for device pairing, dashboard totals, listing and
 * creating events, and photo entries, each comparing by value.
 */
namespace TalroLin.Contracts;

public record PairRequest(string Code, string DeviceName);
public record PairResponse(Guid DeviceId, string DeviceToken, string AccountName);
public record DashboardDto(int ActiveEvents, int TotalPhotos, int MatchedGuests, int FacesIndexed);
public record EventDto(Guid Id, string Name, string Slug, DateOnly? Date, string Status, int PhotoCount, int GuestCount);
/// <summary>
/// Date is nullable, so an event can be created without one.
/// </summary>
public record CreateEventRequest(string Name, DateOnly? Date, bool FullGallery, bool AllowGuestUploads);
public record PhotoDto(Guid Id, string Status, string Source, DateTime CreatedAt);
