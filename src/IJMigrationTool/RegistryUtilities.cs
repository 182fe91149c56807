using Microsoft.Win32;

namespace IJMigrationTool
{
    /// <summary>
    /// Registry operations
    /// </summary>
    public class RegistryUtilities
    {
        /// <summary>
        /// Rename specified Registry key
        /// </summary>
        /// <param name="parentKey">Parent key</param>
        /// <param name="subKeyName">Key to rename</param>
        /// <param name="newSubKeyName">New name</param>
        public bool RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName)
        {
            // The registry has no rename operation, so the key is copied and then the original
            // tree is deleted. If the copy throws, the source is kept. If the delete fails after
            // the copy, both keys are left behind.
            CopyKey(parentKey, subKeyName, newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);
            return true;
        }

        /// <summary>
        /// Copy specified Registry key
        /// </summary>
        /// <param name="parentKey">Parent key</param>
        /// <param name="keyNameToCopy">Key to copy</param>
        /// <param name="newKeyName">New key name</param>
        public bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            //Create new key
            RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName);

            //Open the sourceKey we are copying from
            RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);

            // If keyNameToCopy does not exist, OpenSubKey returns null and the recursive copy
            // throws. By then the destination key has already been created.
            RecurseCopyKey(sourceKey, destinationKey);
            return true;
        }

        /// <summary>
        /// Recursive copy of key and subkeys
        /// </summary>
        /// <param name="sourceKey">Key to copy</param>
        /// <param name="destinationKey">New key</param>
        private void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            //copy all the values
            foreach (string valueName in sourceKey.GetValueNames())
            {
                // Values are read as stored, without expanding environment strings. Together with
                // the original kind, this keeps the copy identical.
                object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
            {
                // Subkeys are opened read-only, which is enough for copying. CreateSubKey opens a
                // destination that already exists, so existing values are overwritten and extra
                // ones are kept.
                RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
                RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
                RecurseCopyKey(sourceSubKey, destSubKey);
            }
            sourceKey.Close();
            destinationKey.Close();
        }
    }
}
