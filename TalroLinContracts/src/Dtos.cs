/*
 * Positional records holding guest details, photo upload results, and the request and response
 * shapes for deleting photos in batches.
 */
using System;
using System.Collections.Generic;

namespace TalroLin.Contracts;

public record GuestDto(Guid Id, string? DisplayName, string? Phone, bool Consented, bool HasSelfie, DateTime JoinedAt);

public record UploadResponse(Guid PhotoId, bool Duplicate);

public record DeletePhotosRequest(IReadOnlyList<Guid> Ids);
public record DeletePhotosResponse(int Deleted);
