/*
 * Keeps emulator and module settings in one XML document held in memory and written to StoragePath
 * on demand. Load reads the file or builds an empty skeleton with General and Modules sections.
 * The Load*Settings methods then copy values from the document into objects, and the
 * Store*Settings methods write object values back into it; Save then flushes the document to disk.
 * Objects are mapped by reflection: each readable, writable property whose
 * PersistentPropertyAttribute has PersistToFile set becomes a Property element carrying its name
 * in a Name attribute, and nested objects and arrays become child elements. The settings methods
 * and Save share one lock around the document.
 */
using System.Reflection;
using System.Xml;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Emulator;

public class EmulatorStorageManager
{
    private readonly ILogger _logger;
    /// <summary>
    /// Null until Load or a Store call sets it. The Load*Settings methods reject null, while the
    /// Store methods create a skeleton first.
    /// </summary>
    private XmlDocument _document;

    /// <summary>
    /// Guards _document. Monitor locks are reentrant, so CreateDocument can take this lock again
    /// while a Store method already holds it.
    /// </summary>
    private readonly object _lock = new();

    public EmulatorStorageManager(string storagePath, ILogger<EmulatorStorageManager> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        StoragePath = storagePath;
    }

    /// <summary>
    /// Read by Load and Save on each call, so changing it redirects later loads and saves.
    /// </summary>
    public string StoragePath { get; set; }

    private static XmlDocument LoadDocument(string path)
    {
        var document = new XmlDocument();
        document.Load(path);
        return document;
    }

    /// <summary>
    /// Replaces any in-memory document. If the file is missing, the fresh skeleton exists only in
    /// memory until Save writes it. Parse errors from XmlDocument.Load propagate to the caller.
    /// </summary>
    public void Load()
    {
        if (File.Exists(StoragePath))
        {
            _document = LoadDocument(StoragePath);
        }
        else
        {
            _logger.LogInformation("No emulator settings found at path {0}.", StoragePath);
            CreateDocument();
        }
    }

    /// <summary>
    /// Requires Load first. Reads the first General element anywhere in the document, and logs and
    /// rethrows any failure.
    /// </summary>
    public void LoadGeneralSettings(Emulator emulator)
    {
        lock (_lock)
        {
            if (_document == null)
            {
                throw new InvalidOperationException("Load must be called prior to loading settings.");
            }

            try
            {
                var node = _document.GetElementsByTagName("General")[0];
                DeserializeObject(emulator, node);
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occcurred while deserializing general emulator settings: {0}.", ex);
                throw;
            }
        }
    }

    public void LoadModuleSettings(IEmulatorModule module)
    {
        lock (_lock)
        {
            if (_document == null)
            {
                throw new InvalidOperationException("Load must be called prior to loading settings.");
            }

            try
            {
                // Picks the first child of the first Modules element whose Name attribute equals
                // module.Name. When the lookup yields null, for example for a node without the
                // attribute, the node counts as no match.
                var modulesNode = _document.GetElementsByTagName("Modules")[0];
                var moduleNode = modulesNode.ChildNodes.OfType<XmlNode>()
                    .FirstOrDefault(n => ObjectExtensions.NullableFlatMap2(n.GetAttributeValueOrNull("Name"), val => (bool?)(val == module.Name)) ??
                                         false);
                // A module that is absent from the file keeps its current property values.
                if (moduleNode != null)
                {
                    DeserializeObject(module, moduleNode);
                }
                else
                {
                    _logger.LogDebug("No settings found for module {0}.", module.Name);
                }
            }
            catch (Exception ex)
            {
                // Unlike the general settings, failures here are logged but not rethrown. The
                // caller carries on with whatever properties were set before the error.
                _logger.LogError(
                    "An error occcurred while deserializing emulator module settings for module {0}: {1}.",
                    module.Name, ex);
            }
        }
    }

    /// <summary>
    /// Writes the whole document to StoragePath. _document must already have been set by Load or a
    /// Store call.
    /// </summary>
    public void Save()
    {
        lock (_lock)
        {
            _document.Save(StoragePath);
        }
    }

    /// <summary>
    /// Works without Load, because a missing document is created first. An existing General element
    /// is emptied, so its contents are rebuilt from the object's current values.
    /// </summary>
    public void StoreGeneralSettings(Emulator emulator)
    {
        lock (_lock)
        {
            try
            {
                if (_document == null)
                {
                    CreateDocument();
                }

                var node = _document.GetElementsByTagName("General")[0];
                if (node == null)
                {
                    // The newly created element is appended under the root element, so settings
                    // serialized into it are saved.
                    node = _document.CreateElement("General");
                    _document.DocumentElement.AppendChild(node);
                }
                else
                {
                    // Setting InnerText to an empty string removes all child Property elements.
                    node.InnerText = "";
                }

                SerializeObject(emulator, node);
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occcurred while deserializing emulator settings: {0}.", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// On the first store, creates a Module element named after module.Name; on later stores,
    /// empties the existing one. Matching here uses plain string equality on the Name attribute.
    /// The method expects a Modules element, which CreateDocument adds unconditionally.
    /// </summary>
    public void StoreModuleSettings(IEmulatorModule module)
    {
        lock (_lock)
        {
            try
            {
                if (_document == null)
                {
                    CreateDocument();
                }

                var modulesNode = _document.GetElementsByTagName("Modules")[0];
                var moduleNode = modulesNode.ChildNodes.OfType<XmlElement>()
                    .FirstOrDefault(n => n.GetAttributeValueOrNull("Name") == module.Name);
                if (moduleNode == null)
                {
                    moduleNode = _document.CreateElement("Module");
                    moduleNode.SetAttribute("Name", module.Name);
                    modulesNode.AppendChild(moduleNode);
                }
                else
                {
                    // IsEmpty = true drops all children of the element and keeps its Name
                    // attribute, so the settings are rewritten from scratch.
                    moduleNode.IsEmpty = true;
                }

                SerializeObject(module, moduleNode);
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occcurred while serializing emulator settings: {0}.", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Builds the skeleton: an XML declaration, then &lt;EmulatorStorage&gt;&lt;General
    /// /&gt;&lt;Modules /&gt;&lt;/EmulatorStorage&gt;.
    /// </summary>
    private void CreateDocument()
    {
        lock (_lock)
        {
            _document = new XmlDocument();
            var declarationNode = _document.CreateXmlDeclaration("1.0", "UTF-8", null);
            _document.AppendChild(declarationNode);
            var node = _document.CreateElement("EmulatorStorage");
            _document.AppendChild(node);

            var generalNode = _document.CreateElement("General");
            node.AppendChild(generalNode);

            var modulesNode = _document.CreateElement("Modules");
            node.AppendChild(modulesNode);
        }
    }

    /// <summary>
    /// Uses the same property selection as SerializeObject, keyed by property name, so both
    /// directions work on the same set of properties.
    /// </summary>
    private void DeserializeObject(object obj, XmlNode node)
    {
        var properties = obj.GetType().GetProperties()
            .Where(p => p.GetCustomAttribute<PersistentPropertyAttribute>()?.PersistToFile ?? false)
            .Where(p => p.CanRead && p.CanWrite)
            .ToDictionary(p => p.Name, p => p);

        // Reads only Property children. Names that are not among the mapped properties are
        // skipped, and mapped properties without a node are left unchanged.
        foreach (var childNode in node.ChildNodes.OfType<XmlNode>().Where(n => n.Name == "Property"))
        {
            var name = childNode.GetAttributeValueOrNull("Name");
            if (properties.ContainsKey(name))
            {
                var property = properties[name];

                if (!property.PropertyType.IsArray)
                {
                    // Non-class types are parsed from the element text. Class types get a new
                    // instance, made with the parameterless constructor and filled recursively
                    // from this element, which replaces the old value.
                    if (!property.PropertyType.IsClass)
                    {
                        var value = DeserializeValue(childNode.InnerText, property.PropertyType);
                        property.SetValue(obj, value);
                    }
                    else
                    {
                        var child = Activator.CreateInstance(property.PropertyType);
                        DeserializeObject(child, childNode);
                        property.SetValue(obj, child);
                    }
                }
                else
                {
                    // Builds one value per child element. For example, an int[] property with
                    // children 1 and 2 gives object[] {1, 2}, and Array.Copy unboxes that into a
                    // new int[2].
                    var childNodes = childNode.ChildNodes.OfType<XmlElement>().ToArray();
                    var type = property.PropertyType.GetElementType();
                    var values = childNodes.Select(n =>
                    {
                        if (!type.IsClass)
                        {
                            return DeserializeValue(n.InnerText, type);
                        }

                        var child = Activator.CreateInstance(type);
                        DeserializeObject(child, n);
                        return child;
                    }).ToArray();
                    var array = Array.CreateInstance(type, values.Length);
                    Array.Copy(values, array, values.Length);
                    property.SetValue(obj, array);
                }
            }
        }
    }

    /// <summary>
    /// Converts element text into the given type. The numeric and bool parsers throw on malformed
    /// text; the calling Load method's catch handles that. Empty text for a char gives a space.
    /// Enums are read as int and converted with Enum.ToObject.
    /// </summary>
    private object DeserializeValue(string value, Type type)
    {
        if (type == typeof(char))
        {
            return value.Length > 0 ? value[0] : ' ';
        }

        if (type == typeof(byte))
        {
            return byte.Parse(value);
        }

        if (type == typeof(short))
        {
            return short.Parse(value);
        }

        if (type == typeof(ushort))
        {
            return ushort.Parse(value);
        }

        if (type == typeof(int))
        {
            return int.Parse(value);
        }

        if (type == typeof(uint))
        {
            return uint.Parse(value);
        }

        if (type == typeof(float))
        {
            // float and double use Parse here and ToString in SerializeValue, both under the
            // current culture.
            return float.Parse(value);
        }

        if (type == typeof(double))
        {
            return double.Parse(value);
        }

        if (type == typeof(bool))
        {
            return bool.Parse(value);
        }

        if (type == typeof(char[]))
        {
            return value.ToCharArray();
        }

        if (type == typeof(byte[]))
        {
            return Convert.FromBase64String(value);
        }

        if (type.IsEnum)
        {
            return Enum.ToObject(type, int.Parse(value));
        }

        throw new InvalidOperationException("Cannot deserialize type " + type.Name + ".");
    }

    /// <summary>
    /// Writes each selected property into a child element of node; class-typed values recurse into
    /// that element.
    /// </summary>
    private void SerializeObject(object obj, XmlNode node)
    {
        var properties = obj.GetType().GetProperties()
            .Where(p => p.GetCustomAttribute<PersistentPropertyAttribute>()?.PersistToFile ?? false)
            .Where(p => p.CanRead && p.CanWrite)
            .ToDictionary(p => p.Name, p => p);

        foreach (var prop in properties.Values)
        {
            var childNode = node.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.Name == prop.Name);

            // When no child element is found, a Property element with a Name attribute is
            // appended.
            if (childNode == null)
            {
                childNode = node.OwnerDocument.CreateElement("Property");
                childNode.SetAttribute("Name", prop.Name);
                node.AppendChild(childNode);
            }

            var value = prop.GetValue(obj);
            if (!prop.PropertyType.IsArray)
            {
                if (!prop.PropertyType.IsClass)
                {
                    var strValue = SerializeValue(value, prop.PropertyType);
                    childNode.InnerText = strValue;
                }
                else
                {
                    SerializeObject(value, childNode);
                }
            }
            else
            {
                // Clears previous Element children, then appends one Element per item in array
                // order. DeserializeObject therefore rebuilds an array with the same length and
                // order.
                childNode.IsEmpty = true;

                var array = (Array)value;
                foreach (var arrayElem in array)
                {
                    var arrayNode = childNode.OwnerDocument.CreateElement("Element");
                    childNode.AppendChild(arrayNode);

                    if (prop.PropertyType.GetElementType().IsClass)
                    {
                        SerializeObject(arrayElem, arrayNode);
                    }
                    else
                    {
                        var childValue = SerializeValue(arrayElem, prop.PropertyType.GetElementType());
                        arrayNode.InnerText = childValue;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mirrors DeserializeValue. bool writes True or False, which bool.Parse accepts. byte[]
    /// becomes Base64. An enum member with value 2 is written as "2" and read back through
    /// Enum.ToObject. Unlisted types throw.
    /// </summary>
    private string SerializeValue(object value, Type type)
    {
        if (type == typeof(char))
        {
            return value.ToString();
        }

        if (type == typeof(byte))
        {
            return value.ToString();
        }

        if (type == typeof(short))
        {
            return value.ToString();
        }

        if (type == typeof(ushort))
        {
            return value.ToString();
        }

        if (type == typeof(int))
        {
            return value.ToString();
        }

        if (type == typeof(uint))
        {
            return value.ToString();
        }

        if (type == typeof(float))
        {
            return value.ToString();
        }

        if (type == typeof(double))
        {
            return value.ToString();
        }

        if (type == typeof(bool))
        {
            return value.ToString();
        }

        if (type == typeof(char[]))
        {
            return new string((char[])value);
        }

        if (type == typeof(byte[]))
        {
            return Convert.ToBase64String((byte[])value);
        }

        if (type.IsEnum)
        {
            return Convert.ToInt32(value).ToString();
        }

        throw new InvalidOperationException("Cannot serialize type " + type.Name + ".");
    }
}
