/*
 * Whether the CIE middleware, a reader and a card are present, with descriptive text for the
 * window's details.
 */
namespace DrataZa.Core.Models;

public sealed record CieReaderStatus(
    bool CiePkiAvailable,
    bool ReaderAvailable,
    bool CardPresent,
    string PlatformDescription,
    string AdapterDetail);
