namespace TalroLin.Contracts;

/// <summary>
/// Only Ready is listed here; the tests set and read event status as strings such as "Live" and
/// "Archived".
/// </summary>
public enum EventStatus { Ready }
