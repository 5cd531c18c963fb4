/*
 * An immutable record that carries a single version string and compares by value.
 */
namespace AlvaTo.Service.Backend.Models;

public sealed record ClientVersionInfo(string Version);
