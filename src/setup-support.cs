/*
 * Declares three data holders with no behaviour. Payload and Owner use settable properties and
 * both carry Id and Tree, while Context uses public fields and shares Root and Test with Owner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.PerformanceData;
using System.Web.Script.Serialization;

class Payload
{
	public string Id { get; set; }
	public string Tree { get; set; }
	public string Version { get; set; }
	/// <summary>
	/// Maps strings to strings and stays null until something assigns it.
	/// </summary>
	public Dictionary<string, string> Files { get; set; }
}

class Owner
{
	public string Id { get; set; }
	public string Tree { get; set; }
	public string Root { get; set; }
	public string UninstallerHash { get; set; }
	public bool Test { get; set; }
}

class Context
{
	public string Root, Desktop, Menu, Registry;
	public bool Test;
}
