/*
 * Fills an object's fields from an INI file through the Win32 profile functions. The object's type
 * name is the section and each field name is the key. The current value of each string, int or
 * bool field is passed as the default, so a key missing from the file leaves that field as it was.
 * Fields of any other type are skipped.
 */
using System;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Ixririo.Lib
{
public class ConfigReader
{
    [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileString")]
    private static extern uint GetPrivateProfileString(
    string lpAppName,
    string lpKeyName,
    string lpDefault,
    StringBuilder lpReturnedString,
    uint nSize,
    string lpFileName);
    [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringA")]
    private static extern uint GetPrivateProfileStringByByteArray(
    string lpAppName, string lpKeyName, string lpDefault,
    byte[] lpReturnedString, uint nSize, string lpFileName);

    [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileInt")]
    private static extern uint GetPrivateProfileInt(
    string lpAppName, string lpKeyName, int nDefault, string lpFileName);

    public static void ReadConfigFile(Object obj, String path)
    {
        Type type = obj.GetType();
        String app = type.Name;
        // Only instance fields are read; static fields are never touched.
        FieldInfo[] fs = type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        foreach (FieldInfo f in fs)
        {
            Type t = f.FieldType;
            // IsAssignableFrom also matches a field typed object, which then receives the string
            // that was read.
            if (t.IsAssignableFrom(typeof(String)))
            {
                String strVal = Convert.ToString(f.GetValue(obj));
                String val = getPropertyStr(app, f.Name, path, strVal);
                f.SetValue(obj, val);
            }
            else if (t.IsAssignableFrom(typeof(int)))
            {
                int intVal = Convert.ToInt32(f.GetValue(obj));
                int val = getPropertyInt(app, f.Name, path, intVal);
                f.SetValue(obj, val);
            }
            else if (t.IsAssignableFrom(typeof(Boolean)))
            {
                String strVal = Convert.ToString(f.GetValue(obj));
                String strValue = getPropertyStr(app, f.Name, path, strVal);
                // Convert.ToBoolean accepts only True or False in any case, so other text in the
                // file throws FormatException. The default round-trips because Convert.ToString of
                // a bool yields True or False.
                Boolean val = Convert.ToBoolean(strValue);
                f.SetValue(obj, val);
            }
        }
    }

    private static String getPropertyStr(String app, String key, String path, String defaultValue)
    {
        // A value longer than the 1024-character buffer comes back truncated.
        StringBuilder SB = new StringBuilder(1024);
        GetPrivateProfileString(app, key, defaultValue, SB, 1024, path);
        return SB.ToString();
    }

    private static int getPropertyInt(String app, String key, String path, int defaultValue)
    {
        uint result = GetPrivateProfileInt(app, key, defaultValue, path);
        return (int)result;
    }

}
}
