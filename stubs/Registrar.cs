// Stand-in for ATL's registrar: UpdateRegistryFromResource reads the module's registry script
// (an embedded resource named by its id), replaces %Name% from the CRegObject's expansion
// vector and writes or removes its keys through CRegKey in the registry stand-in. Values of
// type s, m (\0 between strings), d and b (hex) are supported.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ATL;

internal partial class ConnectorModule
{
    internal static unsafe int ClearReplacements(CExpansionVector* p) {
        for (int i = 0; i < *(int*)((nint)p + 8); i++) {
            free(((int*)*(int*)p)[i]);
            free(((int*)*(int*)((nint)p + 4))[i]);
        }
        RemoveAll((CSimpleMap*)p);
        return 0;
    }

    /// <summary>
    /// pMapEntries is ignored, so Module is the only replacement, whereas ATL's registrar also adds
    /// every entry of that replacement map before it parses the script.
    /// </summary>
    internal static unsafe int UpdateRegistryFromResource(void* module, uint nResID, int bRegister, int pMapEntries) {
        CRegObject* registrar = (CRegObject*)malloc(16);
        string path = typeof(ConnectorModule).Assembly.Location;
        char* key = (char*)malloc(14), value = (char*)malloc((uint)path.Length * 4 + 2);
        Marshal.Copy("Module".ToCharArray(), 0, (System.IntPtr)key, 6);
        fixed (char* modulePath = path) {
            EscapeSingleQuote(value, (uint)path.Length * 2 + 1, modulePath);
        }
        Add((CSimpleMap*)((nint)registrar + 4), &key, &value);
        string script = new StreamReader(typeof(ConnectorModule).Assembly.GetManifestResourceStream(nResID + ".rgs")).ReadToEnd();
        List<string> tokens = Regex.Matches(script, @"'(?:[^']|'')*'|\{[^\s{}]+\}|[{}=]|[^\s{}=']+").Cast<Match>().Select(m => m.Value).ToList();
        int next = 2; // the root key HKCR and its brace
        // Only the first root block is processed, and always under HKEY_CLASSES_ROOT whatever root
        // it names, whereas ATL's registrar handles each root key the script lists.
        UpdateRegistryKeys(registrar, tokens, ref next, HKEY_CLASSES_ROOT, bRegister != 0 ? 1 : 2);
        ClearReplacements(registrar);
        free(registrar);
        return 0;
    }

    /// <summary>Mode 1 writes the keys and values, 2 removes the keys not marked NoRemove, 0 skips a removed key's block.</summary>
    private static unsafe void UpdateRegistryKeys(CRegObject* registrar, List<string> tokens, ref int next, int parent, int mode) {
        while (tokens[next] != "}") {
            string flag = tokens[next] == "NoRemove" || tokens[next] == "ForceRemove" ? tokens[next++] : "";
            bool isValue = tokens[next] == "val" && tokens[next + 2] == "=" && next++ > 0;
            string name = tokens[next++], type = null, data = null;
            if (tokens[next] == "=") {
                (type, data) = (tokens[next + 1], tokens[next + 2].Substring(1, tokens[next + 2].Length - 2).Replace("''", "'"));
                next += 3;
            }
            int* regKey = stackalloc int[2];
            fixed (char* keyName = name) {
                if (mode != 0 && !isValue && (mode == 2 ? flag != "NoRemove" : flag == "ForceRemove")) {
                    RegDeleteTreeW(parent, keyName);
                }
                if (!isValue && (mode == 1 || mode == 2 && flag == "NoRemove")) {
                    RegCreateKeyW(parent, keyName, regKey);
                }
            }
            if (mode == 1 && type != null) {
                SetRegistryValue(registrar, isValue ? (CRegKey*)&parent : (CRegKey*)regKey, isValue ? name : null, type, data);
            }
            if (!isValue && tokens[next] == "{") {
                next++;
                UpdateRegistryKeys(registrar, tokens, ref next, *regKey, *regKey == 0 ? 0 : mode);
                next++;
            }
            Close((CRegKey*)regKey);
        }
    }

    private static unsafe void SetRegistryValue(CRegObject* registrar, CRegKey* key, string name, string type, string data) {
        int count = *(int*)((nint)registrar + 12);
        int* keys = (int*)*(int*)((nint)registrar + 4), values = (int*)*(int*)((nint)registrar + 8);
        string expanded = Regex.Replace(data, "%([^%]*)%", m => m.Groups[1].Value.Length == 0 ? "%" :
            Enumerable.Range(0, count).Where(i => string.Compare(new string((char*)keys[i]), m.Groups[1].Value, true) == 0).Select(i => new string((char*)values[i])).First());
        if (type == "m") {
            expanded = expanded.Replace("\\0", "\0") + "\0";
        }
        int* buffer = stackalloc int[3]; // CRegParser::CParseBuffer: length, allocated, characters
        Construct((CRegParser.CParseBuffer*)buffer, expanded.Length + 1);
        char* chars = (char*)buffer[2];
        Marshal.Copy(expanded.ToCharArray(), 0, (System.IntPtr)chars, expanded.Length);
        (chars[expanded.Length], buffer[0]) = ('\0', expanded.Length);
        fixed (char* valueName = name) {
            if (type == "s") {
                SetStringValue(key, valueName, chars, 1);
            } else if (type == "m") {
                SetMultiStringValue(key, valueName, chars);
            } else {
                byte[] bytes = type == "d" ? System.BitConverter.GetBytes(uint.Parse(expanded))
                    : Enumerable.Range(0, expanded.Length / 2).Select(i => (byte)(ChToByte(expanded[i * 2]) * 16 + ChToByte(expanded[i * 2 + 1]))).ToArray();
                fixed (byte* valueData = bytes) {
                    RegSetValueExW(*(int*)key, valueName, 0, type == "d" ? 4u : 3u, valueData, (uint)bytes.Length);
                }
            }
        }
        Destruct((CRegParser.CParseBuffer*)buffer);
    }
}
