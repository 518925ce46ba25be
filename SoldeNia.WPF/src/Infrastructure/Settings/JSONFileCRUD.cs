/*
 * Keeps settings objects in an in-memory list and mirrors that list to one JSON file. Load reads
 * the file once and rebuilds each array element by resolving its stored type name. Create, Update,
 * UpdateRange and Delete change the list, and then Save rewrites the whole file. Each entry is
 * found by the value of its PrimaryKeyAttribute property, compared as text, so one list can hold
 * many types. Entries are written as a type name paired with the serialized data, and files with a
 * '$values' root or inline '$type' names still load.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Settings;

/// <summary>
/// typeRemapper is consulted only after the direct and by-name type lookups fail; converters are
/// added after the built-in ones.
/// </summary>
public class JSONFileCRUD(FileInfo file, Func<string, JSONFileCRUD.TypeResolveResult>? typeRemapper = null, params JsonConverter[] converters) : IFileCRUD
{
	private readonly JsonSerializerOptions jsonOptions = CreateOptions(converters);
	private readonly Func<string, TypeResolveResult>?  typeRemapper = typeRemapper;
	/// <summary>
	/// Every lookup runs against this list, and Save serializes all of it.
	/// </summary>
	private readonly List<object> settings = [];

	public event EventHandler? Changed;
	public FileInfo CrudFile { get; } = file ?? throw new ArgumentNullException(nameof(file));

	public void Create(object entry, Type t)
	{
		CreateInternal(entry, t);
		Save();
	}

	public void Create<T>(T entry)
	{
		Create(entry!, typeof(T));
	}

	public void Delete<T>(T entry)
	{
		Delete(entry!, typeof(T));
	}

	public void Delete(object entry, Type t)
	{
		DeleteInternal(entry, t);
		Save();
	}

	public void Load()
	{
		// Load only runs against an empty list, so calling it again after a full or partial load
		// does nothing.
		if (settings.Any())
			return;

		EnsureFileExists();

		string json;
		try
		{
			json = File.ReadAllText(CrudFile.FullName);
		}
		catch (FileLoadException)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Any read failure other than FileLoadException is logged and the file is deleted, so
			// the next Load starts from a new empty file.
			LogOpenError(ex);
			CrudFile.Delete();
			throw;
		}

		if (string.IsNullOrWhiteSpace(json))
			return;

		try
		{
			using var document = JsonDocument.Parse(json);
			// GetRootEntries is lazy, so its format error is thrown inside the loop below and is
			// rethrown as a FileLoadException without deleting the file.
			var rootEntries = GetRootEntries(document.RootElement);
			List<string> unParsed = new();

			foreach (var entry in rootEntries)
			{
				try
				{
					var obj = DeserializeEntry(entry);
					if (obj is not null)
						settings.Add(obj);
				}
				catch (Exception ex)
				{
					// One bad entry does not stop the loop: the good entries are still added and
					// the names of the failed types are collected.
					var name = TryGetTypeName(entry) ?? "<unknown>";
					unParsed.Add(name);
					try
					{
						EventLog.WriteEntry(
							nameof(JSONFileCRUD),
							$"Unable to deserialize object from settings for {name}: {CrudFile.FullName}\n{ex}");
					}
					catch
					{
						//ignore
					}
				}
			}

			// Throwing after the loop keeps the entries that did load in the list, and the file is
			// kept because the FileLoadException catch only rethrows.
			if (unParsed.Count > 0)
				throw new FileLoadException("Unable to deserialize objects: " + string.Join(", ", unParsed));
		}
		catch (FileLoadException)
		{
			throw;
		}
		catch (Exception ex)
		{
			try
			{
				EventLog.WriteEntry(nameof(JSONFileCRUD), $"Unable to parse settings: {CrudFile.FullName}\n{ex}");
			}
			catch
			{
				//ignore
			}

			// Malformed JSON or any other unexpected error deletes the file before rethrowing.
			CrudFile.Delete();
			throw;
		}
	}

	public object? Read(object entry, Type t)
	{
		object pk;
		try
		{
			// An entry whose type has no key property, or whose key is null, counts as not found.
			pk = GetId(entry, t);
		}
		catch
		{
			return null;
		}

		try
		{
			// Matches listed objects of t or a derived type whose key text equals the entry's, so
			// an int key 5 matches a string key "5".
			return settings.Where(s => s != null && t.IsAssignableFrom(s.GetType()))
				.FirstOrDefault(o => GetId(o!, t).ToString() == pk.ToString());
		}
		catch (NullReferenceException)
		{
			return null;
		}
		catch (ArgumentException)
		{
			return null;
		}
	}

	public T? Read<T>(T entry)
	{
		return (T?)Read(entry!, typeof(T));
	}

	public T[] ReadAll<T>()
	{
		return settings.OfType<T>().ToArray();
	}

	public void Update<T>(T entry)
	{
		Update(entry!, typeof(T));
	}

	public void Update(object entry, Type t)
	{
		UpdateInternal(entry, t);
		Save();
	}

	public void UpdateRange(IEnumerable<object> entries)
	{
		// Each entry is replaced under its runtime type, and the file is written once at the end.
		foreach(var entry in entries.ToList())
		{
			UpdateInternal(entry, entry.GetType());
		}
		Save();
	}

	private static JsonSerializerOptions CreateOptions(JsonConverter[] converters)
	{
		var options = CreateDefaultOptions();
		// This converter goes first so it is tried before every other converter, since the
		// serializer uses the first converter that can handle a type.
		options.Converters.Insert(0, new AutoSettingJsonConverterFactory());

		foreach (var converter in converters)
			options.Converters.Add(converter);

		return options;
	}

	private static JsonSerializerOptions CreateDefaultOptions()
	{
		return new JsonSerializerOptions
		{
			WriteIndented = true,
			PropertyNameCaseInsensitive = true,
			Converters =
			{
				new DirectoryInfoJsonConverter(),
				new FileInfoJsonConverter()
			}
		};
	}

	private static IEnumerable<JsonElement> GetRootEntries(JsonElement root)
	{
		if (root.ValueKind == JsonValueKind.Array)
		{
			foreach (var item in root.EnumerateArray())
				yield return item;

			yield break;
		}

		if (root.ValueKind == JsonValueKind.Object
			&& root.TryGetProperty("$values", out var values)
			&& values.ValueKind == JsonValueKind.Array)
		{
			foreach (var item in values.EnumerateArray())
				yield return item;

			yield break;
		}

		throw new FileLoadException("Settings file root must be a JSON array or a legacy '$values' object.");
	}

	private void CreateInternal(object entry, Type t)
	{
		// An entry with the same key is removed first, so Create replaces an existing entry rather
		// than adding a duplicate.
		var existing = Read(entry, t);
		if (existing != null) DeleteInternal(entry, t);

		if (t.HasAttribute<ObfuscationAttribute>() == false) throw new Exception(t.Name + " must have [Obfuscation(Exclude = true)]");

		try
		{
			// Fails here when t has no PrimaryKeyAttribute property, because such an entry could
			// never be found again.
			GetPrimaryKey(t);
		}
		catch
		{
			throw new Exception(t.Name + " must have a [PrimaryKey] from SoldeNiaTools.Attributes");
		}

		settings.Add(entry);
	}

	private StoredEntry? CreateStoredEntry(object? value)
	{
		if (value is null)
			return null;

		// The runtime type is stored rather than the declared one, so derived settings types load
		// back as themselves.
		var type = value.GetType();

		return new StoredEntry
		{
			Type = type.AssemblyQualifiedName ?? type.FullName ?? type.Name,
			Data = JsonSerializer.SerializeToElement(value, type, jsonOptions)
		};
	}

	private void DeleteInternal(object entry, Type t)
	{
		var prev = Read(entry, t);
		if (prev != null)
			settings.Remove(prev);
	}

	/// <summary>
	/// Continue means no type was found and makes DeserializeEntry throw, Ignore makes it skip the
	/// entry, and Resolved carries the type to use.
	/// </summary>
	public sealed record TypeResolveResult(TypeResolveAction action, Type? type = null)
	{
		public static TypeResolveResult Continue() => new(TypeResolveAction.Continue);
		public static TypeResolveResult Resolved(Type type) => new(TypeResolveAction.Resolved, type);
		public static TypeResolveResult Ignore() => new(TypeResolveAction.Ignore);
	}

	public enum TypeResolveAction
	{
		Continue = 0,
		Resolved = 1,
		Ignore = 2
	}

	private sealed class StoredEntry
	{
		public string Type { get; set; } = string.Empty;

		public JsonElement Data { get; set; }
	}

	private object? DeserializeEntry(JsonElement element)
	{
		// Current format: an object with Type and Data properties, whose names are matched
		// case-sensitively.
		if (element.ValueKind == JsonValueKind.Object
			&& element.TryGetProperty(nameof(StoredEntry.Type), out var typeElement)
			&& element.TryGetProperty(nameof(StoredEntry.Data), out var dataElement))
		{
			var typeName = typeElement.GetString();
			var resolved = ResolveType(typeName);

			if (resolved.action == TypeResolveAction.Ignore)
				return null;

			var resolvedType = resolved.type;
			if (resolvedType is null)
				throw new InvalidOperationException($"Unable to resolve type '{typeName}'.");

			return JsonSerializer.Deserialize(dataElement.GetRawText(), resolvedType, jsonOptions);
		}

		// Older format: the type name sits inside the object as '$type' and is removed before
		// deserializing.
		if (element.ValueKind == JsonValueKind.Object
			&& element.TryGetProperty("$type", out var legacyTypeElement))
		{
			var typeName = legacyTypeElement.GetString();
			var resolved = ResolveType(typeName);

			if (resolved.action == TypeResolveAction.Ignore)
				return null;

			var resolvedType = resolved.type;
			if (resolvedType is null)
				throw new InvalidOperationException($"Unable to resolve type '{typeName}'.");

			JsonNode? node = JsonNode.Parse(element.GetRawText())!;
			var obj = node.AsObject();
			obj.Remove("$type");

			return JsonSerializer.Deserialize(obj, resolvedType, jsonOptions);
		}

		throw new InvalidOperationException("Unknown settings entry format.");
	}

	private void EnsureFileExists()
	{
		if (!Directory.Exists(CrudFile.Directory!.FullName))
			CrudFile.Directory.Create();

		if (!File.Exists(CrudFile.FullName))
			CrudFile.Create().Dispose();
	}

	private object GetId(object entry, Type t)
	{
		if (entry == null) throw new Exception($"Object of type {t} is null");

		var pk = GetPrimaryKey(t).GetValue(entry, null);
		if (pk != null) return pk;

		throw new NullReferenceException("The PrimaryKeyAttribute object was found, but its value is null.");
	}

	private PropertyInfo GetPrimaryKey(Type t)
	{
		var pk = Array.Find(t.GetProperties(), p => p.HasAttribute<PrimaryKeyAttribute>());
		if (pk != null) return pk;

		throw new Exception($"Type {t} does not have a primary key.");
	}

	private void LogOpenError(Exception ex)
	{
		try
		{
			EventLog.WriteEntry(nameof(JSONFileCRUD), $"Unable to open settings: {CrudFile.FullName}\n{ex}");
		}
		catch
		{
			//ignore
		}
	}

	private TypeResolveResult ResolveType(string? typeName)
	{
		if (string.IsNullOrWhiteSpace(typeName))
			return TypeResolveResult.Ignore();

		// Lookup order is the full stored name, then the part before the first comma searched in
		// every loaded assembly, then the remapper; for "A.Options, OldAsm" the second step looks
		// for "A.Options".
		var direct = Type.GetType(typeName, throwOnError: false);
		if (direct is not null)
			return TypeResolveResult.Resolved(direct);

		var simpleName = typeName.Split(',')[0].Trim();

		foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
		{
			var candidate = asm.GetType(simpleName, throwOnError: false);
			if (candidate is not null)
				return TypeResolveResult.Resolved(candidate);
		}

		if (typeRemapper is not null)
		{
			var remapped = typeRemapper(typeName);
			// A null result, or a Resolved result without a type, counts as unresolved.
			if (remapped is null)
				return TypeResolveResult.Continue();

			if (remapped.action == TypeResolveAction.Ignore)
				return remapped;

			if (remapped.action == TypeResolveAction.Resolved && remapped.type is not null)
				return remapped;
		}

		return TypeResolveResult.Continue();
	}

	private void Save()
	{
		// Handlers run before PrepareToSave and before the file is written.
		Changed?.Invoke(this, EventArgs.Empty);

		foreach(var entry in settings)
			if (entry is IPrepareToSave o)
				o.PrepareToSave();

		// Each save rewrites the whole file from the list as an array of Type and Data pairs.
		var storedEntries = settings.Select(CreateStoredEntry).ToList();
		var contents = JsonSerializer.Serialize(storedEntries, jsonOptions);

		try
		{
			// A TimeoutException after five seconds reaches the caller, and the list still holds
			// the change.
			Timers.RetryWithTimeout(() =>
				{
					File.WriteAllText(CrudFile.FullName, contents);
				},
				TimeSpan.FromSeconds(5));
		}
		catch (TimeoutException)
		{
			throw;
		}
	}

	private string? TryGetTypeName(JsonElement element)
	{
		if (element.ValueKind == JsonValueKind.Object)
		{
			if (element.TryGetProperty(nameof(StoredEntry.Type), out var typeElement))
				return typeElement.GetString();

			if (element.TryGetProperty("$type", out var legacyTypeElement))
				return legacyTypeElement.GetString();
		}

		return null;
	}

	private void UpdateInternal(object entry, Type t)
	{
		var prev = Read(entry, t);
		// Update and Create both end in the same replace step, so updating a missing entry adds
		// it.
		if (prev != null) DeleteInternal(entry, t);
		CreateInternal(entry, t);
	}
}
