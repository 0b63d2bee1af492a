/*
 * Keeps each named set of BepInEx config entries and custom values on a client equal to the
 * server's while the server's locking entry is on. A static constructor patches
 * ZNet.OnNewConnection and ZNet.Shutdown with Harmony postfixes. On each new connection every
 * instance registers its RPC on the peer, and a client sends its version. The server checks that
 * version against its minimum and answers with a values package; the client checks the server's
 * version the same way, sets its own values aside the first time and applies the server's without
 * writing its config file. The server sends values again whenever a synced entry or custom value
 * changes, and shutting ZNet down puts the client's own values back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ServerSync;

[PublicAPI]
public abstract class CustomSyncedValueBase
{
	/// <summary>
	/// Holds the client's own value while the server's is applied, and null otherwise.
	/// </summary>
	public object? LocalBaseValue;

	public readonly string Identifier;
	public readonly Type Type;
	public readonly int Priority;

	internal bool localIsOwner;

	private object? boxedValue;

	public object? BoxedValue
	{
		get => boxedValue;
		// Raises ValueChanged on every set, whether the value is equal or not; ConfigSync listens
		// to it to send the values again.
		set
		{
			boxedValue = value;
			ValueChanged?.Invoke();
		}
	}

	public event Action? ValueChanged;

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
	{
		Priority = priority;
		Identifier = identifier;
		Type = type;
		localIsOwner = configSync.IsSourceOfTruth;
		configSync.AddCustomValue(this);
	}
}

[PublicAPI]
public class ConfigSync
{
	// One instance a name, as the name is what both sides call each other by.
	private static readonly Dictionary<string, ConfigSync> configSyncs = new();

	public readonly string Name;
	public string? DisplayName;
	public string? CurrentVersion;
	public string? MinimumRequiredVersion;
	public bool ModRequired = false;

	/// <summary>
	/// Turns false while a locked server's values are in force and true again when the local ones
	/// are restored.
	/// </summary>
	public bool IsSourceOfTruth { get; private set; } = true;

	private readonly List<OwnConfigEntryBase> allConfigs = new();
	private readonly List<CustomSyncedValueBase> allCustomValues = new();
	private ConfigEntryBase? lockingConfig;

	private enum PackageType
	{
		Version,
		Values,
		Refused
	}

	static ConfigSync()
	{
		Harmony harmony = new("ServerSync");
		harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(OnNewConnection)));
		harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(OnShutdown)));
	}

	public ConfigSync(string name)
	{
		Name = name;
		// A second instance with the same name replaces the first here and takes its place for
		// every later connection.
		configSyncs[name] = this;
	}

	private string RpcName => Name + " ConfigSync";

	/// <summary>
	/// Without a locking entry, or with one whose value converts to false, the values package says
	/// unlocked and clients keep their own values.
	/// </summary>
	private bool IsLocked => lockingConfig != null && Convert.ToBoolean(lockingConfig.BoxedValue);

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		SyncedConfigEntry<T> syncedEntry = new(configEntry);
		allConfigs.Add(syncedEntry);
		configEntry.SettingChanged += (_, _) =>
		{
			if (syncedEntry.SynchronizedConfig)
			{
				SendValues();
			}
		};
		return syncedEntry;
	}

	public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
	{
		this.lockingConfig = lockingConfig;
	}

	internal void AddCustomValue(CustomSyncedValueBase customValue)
	{
		allCustomValues.Add(customValue);
		customValue.ValueChanged += SendValues;
	}

	// Each side hears the other on its own call; a client starts by sending its version.
	private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
	{
		foreach (ConfigSync configSync in configSyncs.Values)
		{
			// Registration happens per connection, for the instances that exist at that moment.
			peer.m_rpc.Register<ZPackage>(configSync.RpcName, (_, package) => configSync.Receive(__instance, peer, package));
			if (!__instance.IsServer())
			{
				peer.m_rpc.Invoke(configSync.RpcName, configSync.Package(PackageType.Version, configSync.CurrentVersion ?? "0.0"));
			}
		}
	}

	private static void OnShutdown()
	{
		foreach (ConfigSync configSync in configSyncs.Values)
		{
			configSync.RestoreLocalValues();
		}
	}

	/// <summary>
	/// Every package starts with the type as an int and one string: the refusal message, or the
	/// sender's version.
	/// </summary>
	private ZPackage Package(PackageType type, string text)
	{
		ZPackage package = new();
		package.Write((int)type);
		package.Write(text);
		return package;
	}

	private void Receive(ZNet znet, ZNetPeer peer, ZPackage package)
	{
		// Only the header is read here; for a Values package, ApplyValues reads the rest of the
		// same package afterwards. A server ignores Values and a client ignores Version.
		PackageType type = (PackageType)package.ReadInt();
		string text = package.ReadString();
		if (type == PackageType.Refused)
		{
			Debug.LogWarning(text);
			znet.Disconnect(peer);
		}
		else if (type == PackageType.Version && znet.IsServer() && Accepts(znet, peer, text))
		{
			peer.m_rpc.Invoke(RpcName, ValuesPackage());
		}
		else if (type == PackageType.Values && !znet.IsServer() && Accepts(znet, peer, text))
		{
			ApplyValues(package);
		}
	}

	private bool Accepts(ZNet znet, ZNetPeer peer, string peerVersion)
	{
		// Compared as System.Version, so "1.10" is above "1.9", and with no minimum any version
		// passes; a minimum of 1.2.0 refuses a peer at 1.1.9.
		if (MinimumRequiredVersion == null || new Version(peerVersion) >= new Version(MinimumRequiredVersion))
		{
			return true;
		}
		string self = znet.IsServer() ? "server" : "client";
		string other = znet.IsServer() ? "client" : "server";
		string message = $"{DisplayName ?? Name}: the {other} has version {peerVersion}, but the {self} (version {CurrentVersion}) requires at least {MinimumRequiredVersion}. Connection refused.";
		Debug.LogWarning(message);
		// The refusal goes out before the disconnect, so the peer logs the reason and drops the
		// connection from its side too.
		peer.m_rpc.Invoke(RpcName, Package(PackageType.Refused, message));
		znet.Disconnect(peer);
		return false;
	}

	private static string Identifier(ConfigEntryBase entry) => entry.Definition.Section + "/" + entry.Definition.Key;

	private ZPackage ValuesPackage()
	{
		List<(string, string)> values = allConfigs.Where(config => config.SynchronizedConfig)
			.Select(config => (Identifier(config.BaseConfig), config.BaseConfig.GetSerializedValue()))
			.Concat(allCustomValues.Select(value => (value.Identifier, TomlTypeConverter.ConvertToString(value.BoxedValue!, value.Type))))
			.ToList();
		// After the header come the lock flag and the pair count, then each identifier followed by
		// its value, synced config entries first and custom values after.
		ZPackage package = Package(PackageType.Values, CurrentVersion ?? "0.0");
		package.Write(IsLocked);
		package.Write(values.Count);
		foreach ((string identifier, string value) in values)
		{
			package.Write(identifier);
			package.Write(value);
		}
		return package;
	}

	// The server sends its values again whenever one of them changes.
	private void SendValues()
	{
		// Only a running server sends; on a client, or with no ZNet, the change stays local.
		if (ZNet.instance == null || !ZNet.instance.IsServer())
		{
			return;
		}
		ZPackage package = ValuesPackage();
		foreach (ZNetPeer peer in ZNet.instance.GetPeers())
		{
			peer.m_rpc.Invoke(RpcName, package);
		}
	}

	private void ApplyValues(ZPackage package)
	{
		bool locked = package.ReadBool();
		Dictionary<string, string> values = new();
		for (int i = package.ReadInt(); i > 0; --i)
		{
			string identifier = package.ReadString();
			values[identifier] = package.ReadString();
		}

		// With the lock off the client keeps its own values.
		if (!locked)
		{
			RestoreLocalValues();
			return;
		}

		// Only the first locked package sets the client's own values aside; later ones leave them
		// alone, as IsSourceOfTruth is already false.
		if (IsSourceOfTruth)
		{
			foreach (OwnConfigEntryBase config in allConfigs.Where(config => config.SynchronizedConfig))
			{
				config.LocalBaseValue = config.BaseConfig.BoxedValue;
			}
			foreach (CustomSyncedValueBase customValue in allCustomValues)
			{
				customValue.LocalBaseValue = customValue.BoxedValue;
				customValue.localIsOwner = false;
			}
			IsSourceOfTruth = false;
		}

		foreach (OwnConfigEntryBase config in allConfigs.Where(config => config.SynchronizedConfig))
		{
			if (values.TryGetValue(Identifier(config.BaseConfig), out string? value))
			{
				// An entry that the package doesn't name keeps its current value.
				SetUnsaved(config.BaseConfig, TomlTypeConverter.ConvertToValue(value, config.BaseConfig.SettingType));
			}
		}
		// Higher Priority first: with priorities 2 and 1, the value of priority 2 is set, and its
		// ValueChanged raised, before the other.
		foreach (CustomSyncedValueBase customValue in allCustomValues.OrderByDescending(customValue => customValue.Priority))
		{
			if (values.TryGetValue(customValue.Identifier, out string? value))
			{
				customValue.BoxedValue = TomlTypeConverter.ConvertToValue(value, customValue.Type);
			}
		}
	}

	private void RestoreLocalValues()
	{
		if (IsSourceOfTruth)
		{
			return;
		}
		// Only entries with a saved value are put back, and each saved value is cleared so that a
		// later locked package can save anew.
		foreach (OwnConfigEntryBase config in allConfigs.Where(config => config.LocalBaseValue != null))
		{
			SetUnsaved(config.BaseConfig, config.LocalBaseValue!);
			config.LocalBaseValue = null;
		}
		foreach (CustomSyncedValueBase customValue in allCustomValues)
		{
			customValue.BoxedValue = customValue.LocalBaseValue;
			customValue.LocalBaseValue = null;
			customValue.localIsOwner = true;
		}
		IsSourceOfTruth = true;
	}

	// Values taken from the server, and the client's own ones put back, leave the client's file alone.
	private static void SetUnsaved(ConfigEntryBase entry, object value)
	{
		bool save = entry.ConfigFile.SaveOnConfigSet;
		entry.ConfigFile.SaveOnConfigSet = false;
		try
		{
			// The finally puts the flag back even if setting the value throws.
			entry.BoxedValue = value;
		}
		finally
		{
			entry.ConfigFile.SaveOnConfigSet = save;
		}
	}
}
