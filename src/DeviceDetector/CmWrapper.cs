/*
 * Wraps the cfgmgr32 configuration manager calls used to find device interfaces, walk devnodes and
 * read their properties as text. Most reads use two calls: the first asks for the needed size,
 * then the code allocates a buffer and reads into it. CR_BUFFER_SMALL is the expected answer to
 * that first call. Check turns any other non-success code into an InvalidOperationException naming
 * the function, and PropertyToString turns the raw property bytes into a string. The class keeps
 * no state, so one instance can serve any number of calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace FwUpdateTool.DeviceDetector
{
    /// <summary>
    /// The configuration manager (cfgmgr32.dll) calls device detection makes: device interfaces,
    /// devnodes, their parents and their properties. A failed call throws, except
    /// <see cref="LocateDevNode"/> and <see cref="GetDeviceInstancePath"/>, which report "not
    /// present" by their return value.
    /// </summary>
    internal class CmWrapper
    {
        private const int CR_SUCCESS = 0x00000000;
        private const int CR_BUFFER_SMALL = 0x0000001A;
        private const uint CM_LOCATE_DEVNODE_NORMAL = 0x00000000;
        private const uint CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0x00000000;
        private const uint DEVPROP_TYPE_GUID = 0x0000000D;
        private const uint DEVPROP_TYPE_STRING = 0x00000012;

        /// <summary>
        /// This key is read from an interface, not a devnode, in GetDeviceInstancePath to find
        /// which device exposes that interface.
        /// </summary>
        private static readonly DEVPROPKEY DEVPKEY_Device_InstanceId =
            new DEVPROPKEY(new Guid("78c34fc8-104a-4aca-9ea4-524d52996e57"), 256);

        /// <summary>
        /// The devnode of a device instance id, or 0 when no such device is present.
        /// </summary>
        public uint LocateDevNode(string instanceId)
        {
            // Any non-success result gives 0, not only a missing device.
            return CM_Locate_DevNodeW(out var devinst, instanceId, CM_LOCATE_DEVNODE_NORMAL) == CR_SUCCESS ? devinst : 0;
        }

        public uint GetParentDevNode(uint devinst)
        {
            // Any failure, such as asking for a parent the devnode does not have, throws instead
            // of returning 0 as LocateDevNode does.
            Check(CM_Get_Parent(out var parent, devinst, 0), nameof(CM_Get_Parent));
            return parent;
        }

        public string GetDeviceInstanceId(uint devinst)
        {
            Check(CM_Get_Device_ID_Size(out var length, devinst, 0), nameof(CM_Get_Device_ID_Size));
            // The reported length leaves out the terminating null, hence the extra character in
            // the buffer.
            var buffer = new StringBuilder((int)length + 1);
            Check(CM_Get_Device_IDW(devinst, buffer, (uint)buffer.Capacity, 0), nameof(CM_Get_Device_IDW));
            return buffer.ToString();
        }

        /// <summary>
        /// A devnode property as text: a string as it is, a GUID in braces and lower case
        /// ("{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}").
        /// </summary>
        public string GetDevNodeProperty(uint devinst, DEVPROPKEY key)
        {
            uint size = 0;
            // The first call passes no buffer, so only the size comes back. Any result other than
            // CR_BUFFER_SMALL goes to Check, which throws unless the result is success; a property
            // the devnode lacks is one example.
            var result = CM_Get_DevNode_PropertyW(devinst, ref key, out var type, null, ref size, 0);
            if (result != CR_BUFFER_SMALL)
            {
                Check(result, nameof(CM_Get_DevNode_PropertyW));
            }

            var buffer = new byte[size];
            // The second call overwrites type and size with those of the data actually written.
            Check(CM_Get_DevNode_PropertyW(devinst, ref key, out type, buffer, ref size, 0), nameof(CM_Get_DevNode_PropertyW));
            return PropertyToString(type, buffer, size);
        }

        /// <summary>
        /// The paths of the present device interfaces of an interface class.
        /// </summary>
        public List<string> GetDeviceInterfaceList(Guid interfaceClassGuid)
        {
            // The list can grow between asking its size and reading it: then ask again.
            int result;
            char[] buffer;
            do
            {
                // The length counts the characters of the whole null-separated list, including its
                // final extra null.
                Check(CM_Get_Device_Interface_List_SizeW(out var length, ref interfaceClassGuid, null, CM_GET_DEVICE_INTERFACE_LIST_PRESENT), nameof(CM_Get_Device_Interface_List_SizeW));
                buffer = new char[length];
                result = CM_Get_Device_Interface_ListW(ref interfaceClassGuid, null, buffer, length, CM_GET_DEVICE_INTERFACE_LIST_PRESENT);
            }
            while (result == CR_BUFFER_SMALL);

            Check(result, nameof(CM_Get_Device_Interface_ListW));
            // The list is paths separated by nulls and ended by an extra null: A\0B\0\0 splits
            // into A and B, and an empty list gives no paths.
            return new List<string>(new string(buffer).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// The instance id of the device exposing an interface, or an empty string when the
        /// interface is not present.
        /// </summary>
        public string GetDeviceInstancePath(string interfacePath)
        {
            var key = DEVPKEY_Device_InstanceId;
            uint size = 0;
            // Only CR_BUFFER_SMALL means the property exists; any other answer, including one for
            // a vanished interface, is treated as not present.
            if (CM_Get_Device_Interface_PropertyW(interfacePath, ref key, out _, null, ref size, 0) != CR_BUFFER_SMALL)
            {
                return string.Empty;
            }

            var buffer = new byte[size];
            if (CM_Get_Device_Interface_PropertyW(interfacePath, ref key, out var type, buffer, ref size, 0) != CR_SUCCESS)
            {
                return string.Empty;
            }

            return PropertyToString(type, buffer, size);
        }

        private static string PropertyToString(uint type, byte[] buffer, uint size)
        {
            switch (type)
            {
                case DEVPROP_TYPE_STRING:
                    // size is in bytes of UTF-16 text, and the trailing null the property includes
                    // is trimmed.
                    return Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
                case DEVPROP_TYPE_GUID:
                    // A GUID property is 16 bytes; format B gives braces and lower-case hex.
                    return new Guid(buffer).ToString("B");
                default:
                    // This exception reaches the callers of both property readers;
                    // GetDeviceInstancePath does not catch it.
                    throw new NotSupportedException($"Device property type 0x{type:X} is not read as text.");
            }
        }

        private static void Check(int result, string function)
        {
            if (result != CR_SUCCESS)
            {
                // X2 pads to at least two hex digits, so CR_BUFFER_SMALL shows as 0x1A.
                throw new InvalidOperationException($"{function} failed with CONFIGRET 0x{result:X2}.");
            }
        }

        /// <summary>
        /// Unicode marshalling matches the W entry points, which take UTF-16 strings.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out uint pdnDevInst, string pDeviceID, uint ulFlags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Device_ID_Size(out uint pulLen, uint dnDevInst, uint ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_IDW(uint dnDevInst, StringBuilder Buffer, uint BufferLen, uint ulFlags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_DevNode_PropertyW(uint dnDevInst, ref DEVPROPKEY PropertyKey, out uint PropertyType, [Out] byte[] PropertyBuffer, ref uint PropertyBufferSize, uint ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_Interface_List_SizeW(out uint pulLen, ref Guid InterfaceClassGuid, string pDeviceID, uint ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_Interface_ListW(ref Guid InterfaceClassGuid, string pDeviceID, [Out] char[] Buffer, uint BufferLen, uint ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_Interface_PropertyW(string pszDeviceInterface, ref DEVPROPKEY PropertyKey, out uint PropertyType, [Out] byte[] PropertyBuffer, ref uint PropertyBufferSize, uint ulFlags);
    }
}
