using System;

using Microsoft.Win32;

namespace EvlaBex
{
    /// <summary>
    /// Provides easy access to a registry folder
    /// </summary>
    public class RegistryFolder : IDisposable
    {
        /// <summary>
        /// Null when the key could not be opened or created, or after Close. Reads then return
        /// their defaults and the null-conditional writes are skipped.
        /// </summary>
        private RegistryKey key;

        /// <summary>
        /// Create a RegistryFolder wrapper that connects to the 
        /// HKEY_LOCAL_MACHINE registry folder with the specified 
        /// name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="writeable"></param>
        /// <param name="create"></param>
        /// <returns></returns>
        static public RegistryFolder FolderFromLocalMachine(
            string name, 
            bool writeable = true, 
            bool create = true)
        {
            // Goes through the protected constructor, which roots at HKEY_LOCAL_MACHINE.
            return new RegistryFolder(name, writeable, create);
        }

        /// <summary>
        /// Create a RegistryFolder wrapper that connects to the 
        /// HKEY_CLASSES_ROOT registry folder with the specified 
        /// name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="writeable"></param>
        /// <param name="create"></param>
        /// <returns></returns>
        static public RegistryFolder FolderFromClasses(
            string name,
            bool writeable = true,
            bool create = true)
        {
            return new RegistryFolder(Registry.ClassesRoot, name, writeable, create);
        }

        /// <summary>
        /// Create a RegistryFolder wrapper that connects to the 
        /// HKEY_CURRENT_USER registry folder with the specified 
        /// name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="writeable"></param>
        /// <param name="create"></param>
        /// <returns></returns>
        static public RegistryFolder FolderFromUser(
            string name,
            bool writeable = true,
            bool create = true)
        {
            return new RegistryFolder(Registry.CurrentUser, name, writeable, create);
        }

        /// <summary>
        /// Create a RegistryFolder wrapper that connects to the 
        /// HKEY_CURRENT_CONFIG registry folder with the specified 
        /// name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="writeable"></param>
        /// <param name="create"></param>
        /// <returns></returns>
        static public RegistryFolder FolderFromConfig(
            string name,
            bool writeable = true,
            bool create = true)
        {
            return new RegistryFolder(Registry.CurrentConfig, name, writeable, create);
        }

        /// <summary>
        /// This should only be created by the Static Methods in this 
        /// class.  Creates a registry folder in the HKEY_LOCAL_MACHINE 
        /// registry with the specified name.  If the folder already 
        /// exists then it will just return that folder if not then if 
        /// create is true create the folder.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="writeable"></param>
        /// <param name="create"></param>
        protected RegistryFolder(
            string name,
            bool writeable = true,
            bool create = true)
            : this(Registry.LocalMachine, name, writeable, create)
        {
        }

        /// <summary>
        /// Any exception while opening or creating, such as missing rights, leaves key null; check
        /// Valid. CreateSubKey opens the new key writable even when writeable is false.
        /// </summary>
        private RegistryFolder(
            RegistryKey baseKey,
            string name,
            bool writeable = true,
            bool create = true)
        {
            try
            {
                //Open a registry folder in the specified base key with the 
                //specified name.  If the folder does not exist then create 
                //it if create is true.
                key = baseKey.OpenSubKey(name, writeable);
                if(key == null && create)
                {
                    key = baseKey.CreateSubKey(name);
                }
            }
            catch(Exception)
            {
                key = null;
            }
        }

        #region Saving and Closing

        /// <summary>
        /// Immediately close the registry when this object is disposed 
        /// to flush the key to disk and free access to it for other 
        /// processes.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Force the registry key to close and write to disk
        /// </summary>
        public void Close()
        {
            if (key != null)
            {
                key.Close();
                // Clearing key makes repeated Close calls do nothing, and later reads return
                // defaults.
                key = null;
            }
        }

        /// <summary>
        /// Force the registry key to write to disk
        /// </summary>
        public void Save()
        {
            key.Flush();
        }
        #endregion

        public void DeleteSubFolder(string name, bool isTree = true)
        {
            if (isTree)
            {
                // A missing subkey is ignored rather than thrown.
                key?.DeleteSubKeyTree(name, false);
            }
            else
            {
                key?.DeleteSubKey(name, false);
            }
        }

        #region Manipulating Keys and Values

        /// <summary>
        /// Is there a valid registry key that this object is tracking?
        /// </summary>
        public bool Valid
        {
            get { return key != null; }
        }

        /// <summary>
        /// Read the value with the specified name as a string from 
        /// the current registry folder.  If a valid default value is 
        /// provided then return that if we can't find the specified 
        /// registry value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="defVal"></param>
        /// <returns></returns>
        public string GetString(string name, string defVal = "")
        {
            // defVal comes back only when the value is absent. A present value of any kind is
            // converted with ToString, so a multi-string value reads as its array type name.
            if (key != null)
            {
                // A DWORD reads as its number.
                return key.GetValue(name, defVal)?.ToString();
            }
            return defVal;
        }

        /// <summary>
        /// Write the specified value as a string with the specified 
        /// name to the current registry folder.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void SetString(string name, string value)
        {
            // Always written as REG_SZ, replacing any value of another kind with the same name.
            key?.SetValue(name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Read the value with the specified name as a bool from 
        /// the current registry folder.  If a valid default value is 
        /// provided then return that if that if we can't find the 
        /// specified registry value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="defVal"></param>
        /// <returns></returns>
        public bool GetBool(string name, bool defVal)
        {
            // Only the exact text "1" is true: "true" or DWORD 2 read as false, while DWORD 1
            // reads as true. The default is mapped to "1" or "0", so an absent value gives defVal.
            return string.CompareOrdinal(GetString(name, defVal ? "1" : "0"), "1") == 0;
        }

        /// <summary>
        /// Write the specified value as a bool with the specified 
        /// name to the current registry folder.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void SetBool(string name, bool value)
        {
            SetString(name, value ? "1" : "0");
        }

        /// <summary>
        /// Read the value with the specified name as a int from 
        /// the current registry folder.  If a valid default value is 
        /// provided then return that if that if we can't find the 
        /// specified registry value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="defVal"></param>
        /// <returns></returns>
        public int GetInt(string name, int defVal)
        {
            if (key == null)
            {
                return defVal;
            }
            var val = key.GetValue(name);
            int result = defVal;
            if (val != null)
            {
                // Strings are parsed and DWORDs are taken directly. Any other kind, such as a
                // QWORD or binary value, gives defVal.
                if (val is string)
                {
                    if (!int.TryParse(val.ToString(), out result))
                    {
                        result = defVal;
                    }
                }
                else if (val is int)
                {
                    result = (int)val;
                }
            }
            return result;
        }

        /// <summary>
        /// Write the specified value as an int with the specified 
        /// name to the current registry folder.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void SetInt(string name, int value)
        {
            // Written as a DWORD; GetString still reads it, as its number.
            key?.SetValue(name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Return the default string (Name = "")
        /// </summary>
        public string DefaultString
        {
            get { return GetDefaultString(""); }
        }

        /// <summary>
        /// Return the default string (Name = "") or the provided default 
        /// value if this folder does not have a default string.
        /// </summary>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public string GetDefaultString(string defValue)
        {
            // A null name addresses the key's unnamed default value.
            return GetString(null, defValue);
        }

        /// <summary>
        /// Set the default string (Name = "")
        /// </summary>
        /// <param name="value"></param>
        public void SetDefault(string value)
        {
            key?.SetValue(null, value);
        }

        /// <summary>
        /// Remove the specified value from the current registry folder
        /// </summary>
        /// <param name="name"></param>
        public void DeleteValue(string name)
        {
            // An absent value is ignored rather than thrown.
            key?.DeleteValue(name, false);
        }
        #endregion
    }
}
