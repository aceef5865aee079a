using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace SelteTra
{
    public enum TokenFileFormat { List, Json }

    /// <summary>
    /// Loads codes from token files. Each row names a function (hex id with 0x, or a function
    /// name), the vehicle's VIN (empty for a license) and the code, and is checked exactly as a
    /// typed code is in the Add dialog.
    /// </summary>
    public static class TokenFile
    {
        /// <summary>The Load dialog's 1-based FilterIndex: 2 is *.bbtokj, any other a list.</summary>
        public static TokenFileFormat FormatFromFilterIndex(int filterIndex)
        {
            return filterIndex == 2 ? TokenFileFormat.Json : TokenFileFormat.List;
        }

        /// <summary>
        /// Throws when the file cannot be read or its JSON is malformed. A row that does not check
        /// out is listed in Rejected with its line (list) or token (JSON) number.
        /// </summary>
        public static TokenImportResult Load(string path, TokenFileFormat format, Func<string, uint?> idForName)
        {
            TokenImportResult result = new TokenImportResult();
            if (format == TokenFileFormat.Json)
            {
                List<JsonRow?> rows = JsonSerializer.Deserialize<List<JsonRow?>>(File.ReadAllText(path, Encoding.UTF8),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<JsonRow?>();
                for (int i = 0; i < rows.Count; i++)
                {
                    JsonRow row = rows[i] ?? new JsonRow();
                    AddRow(result, "token " + (i + 1), row.Function, row.Vin, row.Code, idForName);
                }
                return result;
            }

            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] fields = line.Split(';');
                if (fields.Length != 3)
                {
                    result.Rejected.Add("line " + (i + 1) + ": expected function;vin;code.");
                    continue;
                }
                AddRow(result, "line " + (i + 1), fields[0], fields[1], fields[2], idForName);
            }
            return result;
        }

        private static void AddRow(TokenImportResult result, string row, string? function, string? vin, string? code,
            Func<string, uint?> idForName)
        {
            string fn = (function ?? string.Empty).Trim();
            uint? functionId = fn.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? (uint.TryParse(fn.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint id) ? id : null)
                : idForName(fn);
            if (functionId == null)
            {
                result.Rejected.Add(row + ": unknown function '" + fn + "'.");
                return;
            }

            TokenEntry entry;
            string error;
            if (!TokenCodec.TryParseEntry(functionId.Value.ToString("X4") + (code ?? string.Empty), out entry, out error))
            {
                result.Rejected.Add(row + ": " + error);
                return;
            }

            // A license carries its own context; a single-vehicle code takes it from the VIN.
            string context = entry.Context;
            if (!entry.IsLicense && !TokenCodec.TryNormalizeVin8(vin, out context, out error))
            {
                result.Rejected.Add(row + ": " + error);
                return;
            }

            if (!TokenCodec.TypoCheckContext(entry.FunctionId, context, entry.Code))
            {
                result.Rejected.Add(row + ": check digits do not match.");
                return;
            }

            result.Accepted.Add(new TokenSlot { FunctionId = entry.FunctionId, Version = entry.Version, Context = context, Code = entry.Code });
        }

        private class JsonRow
        {
            public string? Function { get; set; }
            public string? Vin { get; set; }
            public string? Code { get; set; }
        }
    }
}
