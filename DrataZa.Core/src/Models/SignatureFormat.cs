/*
 * Lists the two signature formats a request can ask for, PAdES and CAdES.
 */
namespace DrataZa.Core.Models;

public enum SignatureFormat
{
    PAdES = 0,
    CAdES = 1
}
