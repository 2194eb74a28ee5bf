/*
 * Models the update index as two levels of string-keyed dictionaries whose leaves hold a version
 * and a manifest string.
 */
using System.Collections.Generic;


namespace Zensalin.CommandCenter.App.Models;

public record IndexEntry(string version, string manifest);

public class IndexRoot : Dictionary<string, Dictionary<string, IndexEntry>>
{
    // erwartet: "modules": { ... }
}
