/*
 * Plain data holders with public fields and no behaviour; Payload links to an array of
 * PreviousPayload entries.
 */
using System;
using System.Collections.Generic;

class Payload {
    public string Product;
    public string Version;
    public string Tree;
    public Dictionary<string, string> Files;
    public string[] LegacyExecutables;
    public string LegacyUninstaller;
    public Dictionary<string, string[]> DefaultSounds;
    public Dictionary<string, string[]> DefaultDocuments;
    public PreviousPayload[] Previous;
}

class PreviousPayload {
    public string Version;
    public string Tree;
    public Dictionary<string, string> Files;
    public string[] Uninstallers;
    public string[] OptionalFiles;
}

class Owner {
    public string product;
    public string path;
    public string version;
    public string state;
    public string tree;
    public string uninstaller;
    public int format;
    public bool test;
    public Dictionary<string, string> files;
}

class Context {
    public string Root = null;
    public string Desktop = null;
    public string Menu = null;
    public string Registry = null;
    public string Qa = null;
    public bool Test = false;
    /// <summary>
    /// Created non-null so entries can be added at once, unlike the string fields, which start as
    /// null.
    /// </summary>
    public Dictionary<string, string> CreatedLinks =
        new Dictionary<string, string>();
}

class RegValue {
    public string Name;
    public bool Exists;
    public object Value;
    public int Kind;
}

class Metadata {
    public bool KeyExists;
    /// <summary>
    /// Values and Links have no initializer, so they stay null until assigned.
    /// </summary>
    public List<RegValue> Values;
    public Dictionary<string, string> Links;
    /// <summary>
    /// The set compares ordinally and ignores case, so "Docs" and "DOCS" count as one entry.
    /// </summary>
    public HashSet<string> MissingDirectories =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
