/*
 * Stores DataElement objects as binary-serialized files in one directory, chosen in Awake from a
 * Unity base path plus SubDirectory. Each element goes in "<directory>/<ElementName>.data", and a
 * language variant inserts ".<language>" before the extension. Save, ElementExists and LoadElement
 * all build the same path, so a name saved one way is found the other way. The singleton Instance
 * is set in Awake, so it has to run before any element is saved or loaded.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

public class DataManager : MonoBehaviour
{
    public static DataManager Instance;
    public DataDirectory ParentDirectory;
    public string SubDirectory;
    private string _dataDirectory;

    protected void Awake()
    {
        Instance = this;
        DontDestroyOnLoad(gameObject);

        // Determine parent directory
        switch (ParentDirectory)
        {
            case DataDirectory.DataPath:
                _dataDirectory = Application.dataPath;
                break;
            case DataDirectory.PersistentDataPath:
                _dataDirectory = Application.persistentDataPath;
                break;
        }

        // Expand to subdirectory
        _dataDirectory += SubDirectory;

        // Create target directory if it doesn't exist
        if (!Directory.Exists(_dataDirectory))
        {
            Directory.CreateDirectory(_dataDirectory);
        }
    }

    public void SaveElement(DataElement element)
    {
        BinaryFormatter bf = new BinaryFormatter();
        // FileMode.Create replaces any existing file, so saving under a name that is already in
        // use overwrites that element.
        using (FileStream fs = new FileStream(_dataDirectory + '/' + element.ElementName + ".data", FileMode.Create))
        {
            bf.Serialize(fs, element);
        }
    }

    public bool ElementExists(string name)
    {
        return File.Exists(_dataDirectory + '/' + name + ".data");
    }

    public bool ElementExists(string name, string language)
    {
        // For example, name "menu" with language "en" checks "menu.en.data".
        return ElementExists(name + '.' + language);
    }

    public DataElement LoadElement(string name)
    {
        BinaryFormatter bf = new BinaryFormatter();
        // The binder restricts which types the formatter may construct while reading the stream.
        bf.Binder = new DataElementBinder();
        using (FileStream fs = new FileStream(_dataDirectory + '/' + name + ".data", FileMode.Open))
        {
            // FileMode.Open throws if the file does not exist, so callers can check with
            // ElementExists first.
            return (DataElement)bf.Deserialize(fs);
        }
    }

    public T LoadElement<T>(string name) where T : DataElement
    {
        // The cast throws InvalidCastException when the stored object is not a T.
        return (T)LoadElement(name);
    }

    public T LoadElement<T>(string name, string language) where T : DataElement
    {
        return LoadElement<T>(name + '.' + language);
    }

    public T CreateElement<T>(string name) where T : DataElement
    {
        // Activator.CreateInstance needs T to have a public parameterless constructor.
        T element = (T)Activator.CreateInstance(typeof(T));
        element.ElementName = name;
        // The new element is written at once, so ElementExists(name) is true as soon as this
        // returns.
        element.Save();
        return element;
    }

    // Only data element types and core library types may be read back from data files
    class DataElementBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);
            // Delegates and their serialization holder are rejected even when they come from an
            // allowed assembly, and a name that does not resolve to a type also throws.
            if (type == null
                || typeof(Delegate).IsAssignableFrom(type)
                || type.FullName == "System.DelegateSerializationHolder"
                || (type.Assembly != typeof(object).Assembly && type.Assembly != typeof(DataElement).Assembly))
                throw new SerializationException("Unexpected type in data file: " + typeName);
            return type;
        }
    }
}
