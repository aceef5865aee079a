/*
 * Reads an XML document from an embedded assembly resource and builds a Settings object from it.
 * Group elements become lists of Option objects with parsed defaults, limits, offsets and dropdown
 * entries, and Notice elements become Notice objects. The first OneTimeProductionNotice and
 * TokenScheme elements, when present, fill the single-valued properties. The plain classes only
 * hold data; SettingsLoader.LoadSettings fills them and starts each Option's Value at its
 * DefaultValue. A parse failure inside an option, notice, production notice or token scheme is
 * rethrown as a general Exception whose message holds that element's XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;



public class Option
{
    public string Name { get; set; }              // Attribute "Name"
    public string Type { get; set; }              // Attribute "Type"
    /// <summary>
    /// Required: a missing DefaultValue attribute makes the loader fail on this option and abort
    /// the whole load.
    /// </summary>
    public uint DefaultValue { get; set; }        // Attribute "DefaultValue"
    public string DisplayName { get; set; }       // Optional
    public string HelpText { get; set; }          // Optional
    public uint? MinValue { get; set; }           // Optional
    public uint? MaxValue { get; set; }           // Optional
    public string Dependency { get; set; }        // Optional, Name of another option

    // Dropdown options
    public Dictionary<string, ushort> DropdownOptions { get; set; } = new();
    /// <summary>
    /// Starts equal to DefaultValue when loaded.
    /// </summary>
    public uint Value { get; set; }  // Runtime value
    /// <summary>
    /// Set by the loader to the ID attribute plus 2, so ID 10 gives offset 12; the sum is cast to
    /// ushort, so ID 65534 wraps to 0.
    /// </summary>
    public ushort Offset { get; set; }   //Runtime offset
    // Add a property to track if this config should be treated as UInt32
    // This avoids redundant checks for the xml type later in the code
    public bool IsUInt32 { get; set; }

    /// <summary>
    /// Parsed from the NoticeOnChange attribute as a decimal ushort; null when that attribute is
    /// absent.
    /// </summary>
    public ushort? NoticeChange { get; set; }
    /// <summary>
    /// Parsed from the NoticeOnEnable attribute as a decimal ushort; null when that attribute is
    /// absent.
    /// </summary>
    public ushort? NoticeEnable { get; set; }
}

public class Group
{
    public string Name { get; set; }               // Group name, e.g., "Radio"
    /// <summary>
    /// Filled in document order, with options typed "reserved" left out.
    /// </summary>
    public List<Option> Options { get; set; } = new();
    public string Dependency { get; set; }
}

public class Notice
{
    public int ID { get; set; }
    /// <summary>
    /// Parsed case-insensitively from the Icon attribute, so "warning" yields
    /// MessageBoxImage.Warning.
    /// </summary>
    public MessageBoxImage Icon { get; set; }
    public string Message { get; set; }
}

public class ProductionNotice
{
    public string Text { get; set; }
    /// <summary>
    /// Read from the lowercase lockTime attribute; 0 when the attribute is absent.
    /// </summary>
    public int LockTime { get; set; }
}

/// <summary>
/// A token function as declared for the active device variant.
/// </summary>
public class TokenFunction
{
    public uint Id { get; set; }
    public string Name { get; set; }   // From XML
    public string Brand { get; set; }
    public bool Sgw { get; set; }
    public bool Multi { get; set; }

    /// <summary>
    /// Id is shown as at least four uppercase hex digits, so Id 26 with Name X gives "0x001A - X".
    /// </summary>
    public string Display => $"0x{Id:X4} - {Name}";
}

/// <summary>
/// Per-variant mapping from token function id to friendly name.
/// </summary>
public class TokenScheme
{
    public bool Uses { get; set; }          // Variant supports token functions at all.
    public string Format { get; set; }
    public List<TokenFunction> Functions { get; set; } = new();

    /// <summary>
    /// Linear search taking the first function with this id; an unmatched id, or a match whose Name
    /// is null, gives a placeholder such as "Unknown (0x00FF)" for 255.
    /// </summary>
    public string NameFor(uint id)
    {
        var match = Functions.FirstOrDefault(f => f.Id == id);
        return match?.Name ?? $"Unknown (0x{id:X4})";
    }

    /// <summary>
    /// Reverse lookup ignoring case; the first match wins when names repeat, and null means no
    /// function has that name.
    /// </summary>
    public uint? IdFor(string name) =>
        Functions.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))?.Id;
}

public class Settings
{
    /// <summary>
    /// LoadSettings always sets Groups and Notices, possibly to empty lists.
    /// </summary>
    public List<Group> Groups { get; set; }
    public List<Notice> Notices { get; set; }
    /// <summary>
    /// Null when the document has no OneTimeProductionNotice element.
    /// </summary>
    public ProductionNotice OneTimeProductionNotice { get; set; }
    /// <summary>
    /// Per-variant Token Function scheme. Null means the variant did not declare one.
    /// </summary>
    public TokenScheme TokenScheme { get; set; }
}

public class SettingsLoader
{
    /// <summary>
    /// Converts the values to uints. Parses the string, taking into account if its hex.
    /// </summary>
    /// <param name="s">The string to parse.</param>
    /// <returns>The converted uint value.</returns>
    private static uint ParseValue(string s)
    {
        // "0x1F" or "0X1F" becomes 31 by base-16 parsing of the text after the prefix; anything
        // else goes to uint.Parse, so "31" also gives 31. A null argument throws, which is how a
        // missing required attribute surfaces.
        return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToUInt32(s.Substring(2), 16)
            : uint.Parse(s);
    }

    public Settings LoadSettings(string resourceName)
    {
        Settings returnSettings = new Settings();

        var asm = Assembly.GetExecutingAssembly();
        // resourceName must be the full manifest resource name inside the executing assembly.
        var stream = asm.GetManifestResourceStream(resourceName) ??
                     throw new FileNotFoundException($"Resource '{resourceName}' not found.");

        using var reader = new StreamReader(stream);
        var xdoc = XDocument.Load(reader);

        // --- Parse Groups 
        var groups = new List<Group>();

        // --- Parse Notices ---

        var notices = new List<Notice>();
        // Descendants matches at any depth, so a Group nested in another Group is returned as its
        // own group and its options are also picked up by the outer group.
        foreach (var groupElem in xdoc.Descendants("Group"))
        {
            var group = new Group
            {
                Name = groupElem.Attribute("Name")?.Value,
                Dependency = groupElem.Attribute("Dependency")?.Value
            };

            // Parse each option
            foreach (var optionElem in groupElem.Descendants("Option"))
            {
                try
                {
                    var typeStr = optionElem.Attribute("Type")?.Value;
                    // Reserved entries are dropped before other attributes are read, so they need
                    // no DefaultValue or ID.
                    if (string.Equals(typeStr, "reserved", StringComparison.OrdinalIgnoreCase))
                    {
                        continue; // Skip reserved fields
                    }
                    
                    // Determine if this option should be treated as UInt32
                    var isUInt32 = typeStr != null && typeStr.StartsWith("uint32", StringComparison.OrdinalIgnoreCase);
                    

                    // DefaultValue and ID are required; ID must be decimal, while DefaultValue,
                    // MinValue and MaxValue also accept hex. Limits are stored, not checked
                    // against the default. IsUInt32 is true for any Type starting with "uint32" in
                    // any case.
                    var option = new Option
                    {
                        Name = optionElem.Attribute("Name")?.Value,
                        Type = typeStr,
                        DefaultValue = ParseValue(optionElem.Attribute("DefaultValue").Value),
                        DisplayName = optionElem.Attribute("DisplayName")?.Value,
                        HelpText = optionElem.Attribute("HelpText")?.Value,
                        MinValue = optionElem.Attribute("MinValue") is not null ? ParseValue(optionElem.Attribute("MinValue").Value) : null,
                        MaxValue = optionElem.Attribute("MaxValue") is not null ? ParseValue(optionElem.Attribute("MaxValue").Value) : null,
                        Dependency = optionElem.Attribute("Dependency")?.Value,
                        Offset = (ushort)(ushort.Parse(optionElem.Attribute("ID")?.Value) + 2),
                        IsUInt32 = isUInt32,
                        NoticeChange = optionElem.Attribute("NoticeOnChange") is not null ? ushort.Parse(optionElem.Attribute("NoticeOnChange").Value) : null,
                        NoticeEnable = optionElem.Attribute("NoticeOnEnable") is not null ? ushort.Parse(optionElem.Attribute("NoticeOnEnable").Value) : null
                    };
                
                    option.Value = option.DefaultValue;
                                                        // Parse dropdown options if present
                    foreach (var dropdownElem in optionElem.Descendants("DropdownOption"))
                    {
                        var key = dropdownElem.Attribute("Key")?.Value;
                        // Value is required and must be a decimal ushort.
                        var value = ushort.Parse(dropdownElem.Attribute("Value").Value);

                        // A repeated or missing Key makes Add throw, which fails the whole load.
                        option.DropdownOptions.Add(key, value);
                    }

                    group.Options.Add(option);

                }
                catch(Exception e) 
                {
                    // A failure anywhere in the option, including its dropdown entries, ends the
                    // load; the new exception carries the element's XML as text.
                    throw new Exception($"Error in parsing xml :" + optionElem);

                }
                 
            }
            
            // Added even when every option in it was reserved.
            groups.Add(group);
        }


     
        // Notice elements without an ID attribute are skipped silently; once ID is present, Icon
        // and Message are required.
        foreach (var noticeElem in xdoc.Descendants("Notice"))
        {
            if (noticeElem.Attribute("ID") != null)
            {
                try
                {
                    Notice notice = new Notice()
                    {
                        ID = ushort.Parse(noticeElem.Attribute("ID").Value),
                        Icon = (MessageBoxImage)Enum.Parse(typeof(MessageBoxImage), noticeElem.Attribute("Icon").Value, true),
                        Message = noticeElem.Attribute("Message").Value
                    };

                    notices.Add(notice);
                }
                catch(Exception e)
                {
                    throw new Exception($"Error in parsing xml :" + noticeElem);

                }
             }
        }


        // Only the first OneTimeProductionNotice element is read; Text may be null.
        var productionNoticeElement = xdoc.Descendants("OneTimeProductionNotice").FirstOrDefault();
        if(productionNoticeElement != null)
        {
            try
            {
                returnSettings.OneTimeProductionNotice = new ProductionNotice()
                {
                    Text = productionNoticeElement.Attribute("Text")?.Value,
                    LockTime = productionNoticeElement.Attribute("lockTime") is not null ?  int.Parse(productionNoticeElement.Attribute("lockTime").Value) : 0
                };
            }
            catch (Exception e)
            {
                throw new Exception($"Error in parsing xml :" + productionNoticeElement);

            }
        }


        // Only the first TokenScheme element is read; without one, TokenScheme stays null.
        var tokenSchemeElement = xdoc.Descendants("TokenScheme").FirstOrDefault();
        if (tokenSchemeElement != null)
        {
            try
            {
                // Uses is false when absent; otherwise bool.Parse accepts only "true" or "false"
                // in any case, and any other text fails the load.
                var scheme = new TokenScheme
                {
                    Uses = tokenSchemeElement.Attribute("Uses") is not null && bool.Parse(tokenSchemeElement.Attribute("Uses").Value),
                    Format = tokenSchemeElement.Attribute("Format")?.Value
                };
                foreach (var fnElem in tokenSchemeElement.Descendants("Function"))
                {
                    // Id is required and may be hex; Sgw and Multi are false when absent.
                    scheme.Functions.Add(new TokenFunction
                    {
                        Id = ParseValue(fnElem.Attribute("Id").Value),
                        Name = fnElem.Attribute("Name")?.Value,
                        Brand = fnElem.Attribute("Brand")?.Value,
                        Sgw = fnElem.Attribute("Sgw") is not null && bool.Parse(fnElem.Attribute("Sgw").Value),
                        Multi = fnElem.Attribute("Multi") is not null && bool.Parse(fnElem.Attribute("Multi").Value)
                    });
                }
                returnSettings.TokenScheme = scheme;
            }
            catch (Exception e)
            {
                throw new Exception($"Error in parsing xml :" + tokenSchemeElement);
            }
        }
        // Assigned only after every section parsed, so a failure anywhere returns no partial
        // Settings.
        returnSettings.Groups = groups;
        returnSettings.Notices = notices;
        
        return returnSettings;

    }
}
