/*
 * New record keys: random GUIDs in hyphenated form, uppercased.
 */
namespace SolveLin.Core.Models;

/// <summary>UUID en majuscules.</summary>
public static class Ids
{
    public static string New() => Guid.NewGuid().ToString().ToUpperInvariant();
}
