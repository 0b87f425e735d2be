/*
 * Wraps Newtonsoft.Json: Serialize passes the object straight through, while Deserialize first
 * rewrites the raw JSON text in three regex passes and then binds the result. The passes run in a
 * fixed order. Snake_case keys become PascalCase, then 0/1 values of the listed flag keys become
 * booleans, and then string values of Tags and Views2d become one-element arrays. The last pass
 * matches only the exact Pascal names, so it depends on the first pass having already run.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Peltaren.Services;

public static class SimpleJson
{
    private static readonly Regex SnakeCaseRegex = new Regex(
        @"""(?<key>[a-zA-Z_][a-zA-Z0-9_]*)""\s*:",
        RegexOptions.Compiled);

    private static readonly HashSet<string> BoolFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "has_2d", "has_3d", "trial_visible_all", "can_download",
        "Has2d", "Has3d", "TrialVisibleAll", "CanDownload"
    };

    private static readonly HashSet<string> ArrayFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "tags", "views_2d", "Tags", "Views2d"
    };

    private static readonly Regex BoolIntRegex = new Regex(
        @"""(?<key>(?:has_2d|has_3d|trial_visible_all|can_download|Has2d|Has3d|TrialVisibleAll|CanDownload))""\s*:\s*(?<val>[01])\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Serialize(object obj)
    {
        return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
    }

    public static T? Deserialize<T>(string json)
    {
        json = ConvertSnakeToPascal(json);
        json = ConvertBoolIntToBool(json);
        json = WrapStringArrayFields(json);
        return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }

    private static string WrapStringArrayFields(string json)
    {
        if (string.IsNullOrEmpty(json)) return json;
        var fields = new[] { "Tags", "Views2d" };
        foreach (var fieldName in fields)
        {
            var escaped = Regex.Escape(fieldName);
            // Only string values match, so a value that is already an array is left alone.
            // Replacements run from the last match backward, which keeps the indexes of earlier
            // matches valid as the text grows. Example: "Views2d": "front" becomes
            // "Views2d":["front"], and the value is not split.
            var pattern = "\"" + escaped + "\"" + "\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"";
            var regex = new Regex(pattern);
            var matches = regex.Matches(json);
            if (matches.Count == 0) continue;
            for (var i = matches.Count - 1; i >= 0; i--)
            {
                var m = matches[i];
                if (m.Index < 0) continue;
                var val = m.Groups[1].Value;
                var replacement = "\"" + fieldName + "\":[\"" + val.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]";
                json = json.Substring(0, m.Index) + replacement + json.Substring(m.Index + m.Length);
            }
        }
        return json;
    }

    private static string ConvertBoolIntToBool(string json)
    {
        if (string.IsNullOrEmpty(json)) return json;
        return BoolIntRegex.Replace(json, match =>
        {
            var key = match.Groups["key"].Value;
            // The \b after the digit keeps multi-digit numbers out: "Has2d": 1 becomes "Has2d":
            // true, but "Has2d": 10 does not match.
            var val = match.Groups["val"].Value == "1" ? "true" : "false";
            return $"\"{key}\": {val}";
        });
    }

    private static string ConvertSnakeToPascal(string json)
    {
        if (string.IsNullOrEmpty(json)) return json;
        
        return SnakeCaseRegex.Replace(json, match =>
        {
            var key = match.Groups["key"].Value;
            // Only keys with an underscore or an upper-case first letter are rewritten. A plain
            // key such as version is kept as is and relies on Newtonsoft's case-insensitive
            // property matching.
            if (key.Contains("_") || char.IsUpper(key[0]))
            {
                return "\"" + ToPascalCase(key) + "\":";
            }
            return match.Value;
        });
    }

    private static string ToPascalCase(string snake)
    {
        // Examples: release_notes gives ReleaseNotes and views_2d gives Views2d. An all-caps part
        // longer than one letter is title-cased, so ID gives Id. Empty parts from a leading or
        // doubled underscore are dropped, so _id also gives Id.
        var parts = snake.Split('_');
        var sb = new System.Text.StringBuilder();
        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part)) continue;
            if (part == part.ToUpper() && part.Length > 1)
            {
                // 全大写字母：首字母大写，其余小写
                sb.Append(char.ToUpper(part[0]));
                sb.Append(part.Substring(1).ToLower());
            }
            else
            {
                sb.Append(char.ToUpper(part[0]));
                sb.Append(part.Substring(1));
            }
        }
        return sb.ToString();
    }

}
