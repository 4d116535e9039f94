/*
 * Typed key/value settings that go to the plug-in's persistent settings when the plug-in instance
 * and its Settings exist, and otherwise to a private in-memory dictionary. The choice is made
 * again on every call, so values written to the fallback before then are not read once persistent
 * settings appear.
 */
using System.Collections.Generic;

namespace BrabeVik;

/// <summary>
/// Settings backed by the plug-in's persistent settings, with an in-memory fallback.
/// </summary>
public sealed class ZSessionSettings
{
	public static readonly ZSessionSettings Instance = new();

	readonly Dictionary<string, object> _fallback = new();

	ZSessionSettings() { }

	/// <summary>
	/// Null when the plug-in instance or its Settings is null, which routes calls to the fallback.
	/// </summary>
	static Rhino.PersistentSettings Persistent => BrabeVikPlugIn.Instance?.Settings;

	/// <summary>
	/// A fallback value of another type, e.g. int 3 read through GetDouble, fails the pattern match
	/// and returns def.
	/// </summary>
	public double GetDouble(string key, double def) => Persistent is { } p
		? p.GetDouble(key, def) : (_fallback.TryGetValue(key, out var v) && v is double d ? d : def);
	public void SetDouble(string key, double val)
	{
		if (Persistent is { } p) p.SetDouble(key, val); else _fallback[key] = val;
	}

	public int GetInteger(string key, int def) => Persistent is { } p
		? p.GetInteger(key, def) : (_fallback.TryGetValue(key, out var v) && v is int i ? i : def);
	public void SetInteger(string key, int val)
	{
		if (Persistent is { } p) p.SetInteger(key, val); else _fallback[key] = val;
	}

	public bool GetBool(string key, bool def) => Persistent is { } p
		? p.GetBool(key, def) : (_fallback.TryGetValue(key, out var v) && v is bool b ? b : def);
	public void SetBool(string key, bool val)
	{
		if (Persistent is { } p) p.SetBool(key, val); else _fallback[key] = val;
	}

	public string GetString(string key, string def) => Persistent is { } p
		? p.GetString(key, def) : (_fallback.TryGetValue(key, out var v) && v is string s ? s : def);
	public void SetString(string key, string val)
	{
		if (Persistent is { } p) p.SetString(key, val); else _fallback[key] = val;
	}
}
