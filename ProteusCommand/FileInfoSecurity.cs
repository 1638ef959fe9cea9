/*
 * Holds a 32-bit file security word and exposes parts of it through overlapping fields. Explicit
 * layout places a 16-bit file version over bytes 0-1, a reserved byte at 2 and a permissions byte
 * at 3. All of these share storage with SecurityRaw, so writing any one view changes the others.
 * The Attr_ properties and the Is/Set/Clear methods test and change single permission bits.
 * XmlRead and XmlWrite move only the file version to and from a fileversion attribute.
 */
using System;

using System.Runtime.InteropServices;
using Edge.Common.Xml;
using System.Xml;

namespace ProteusCommand
{
    /// <summary>
    /// The overlays depend on byte order. On a little-endian host, a raw value of 0x05000012 gives
    /// FileVersion 0x0012, a reserved byte of 0x00 and Permissions 0x05.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public class FileInfoSecurity
    {
        [FieldOffset(0)]
        private byte _fileVersionLower;
        [FieldOffset(1)]
        private byte _fileVersionUpper;
        [FieldOffset(2)]
        private byte _reserved1;
        [FieldOffset(3)]
        private byte _permissions;

        /// <summary>
        /// _fileVersion spans the same two bytes as _fileVersionLower and _fileVersionUpper.
        /// _permissions_reserved spans bytes 2-3, covering both the reserved byte and the
        /// permissions byte.
        /// </summary>
        [FieldOffset(0)]
        private ushort _fileVersion;
        [FieldOffset(2)]
        private UInt16 _permissions_reserved;

        [FieldOffset(0)]
        private UInt32 _securityRaw;

        public UInt32 SecurityRaw
        {
            get
            {
                return _securityRaw;
            }
            set
            {
                _securityRaw = value;
            }
        }

        public byte Permissions
        {
            get
            {
                return _permissions;
            }
            set
            {
                _permissions = value;
            }
        }

        public ushort FileVersion
        {
            get
            {
                return _fileVersion;
            }
            set
            {
                _fileVersion = value;
            }
        }

        /// <summary>
        /// Each Attr_ property reads or writes one bit of the permissions byte only, leaving the
        /// file version and the reserved byte untouched.
        /// </summary>
        public bool Attr_Archive
        {
            get
            {
                return Is_SecurityAttr_PermissionSet(SecurityPermission.Archive);
            }
            set
            {
                if (value)
                {
                    Set_SecurityAttr_Permission(SecurityPermission.Archive);
                }
                else
                {
                    Clear_SecurityAttr_Permission(SecurityPermission.Archive);
                }
            }
        }

        public bool Attr_Dir
        {
            get
            {
                return Is_SecurityAttr_PermissionSet(SecurityPermission.Dir);
            }
            set
            {
                if (value)
                {
                    Set_SecurityAttr_Permission(SecurityPermission.Dir);
                }
                else
                {
                    Clear_SecurityAttr_Permission(SecurityPermission.Dir);
                }
            }
        }

        public bool Attr_Volume
        {
            get
            {
                return Is_SecurityAttr_PermissionSet(SecurityPermission.Volume);
            }
            set
            {
                if (value)
                {
                    Set_SecurityAttr_Permission(SecurityPermission.Volume);
                }
                else
                {
                    Clear_SecurityAttr_Permission(SecurityPermission.Volume);
                }
            }
        }

        public bool Attr_System
        {
            get
            {
                return Is_SecurityAttr_PermissionSet(SecurityPermission.System);
            }
            set
            {
                if (value)
                {
                    Set_SecurityAttr_Permission(SecurityPermission.System);
                }
                else
                {
                    Clear_SecurityAttr_Permission(SecurityPermission.System);
                }
            }
        }

        public bool Attr_Hidden
        {
            get
            {
                return Is_SecurityAttr_PermissionSet(SecurityPermission.Hidden);
            }
            set
            {
                if (value)
                {
                    Set_SecurityAttr_Permission(SecurityPermission.Hidden);
                }
                else
                {
                    Clear_SecurityAttr_Permission(SecurityPermission.Hidden);
                }
            }
        }

        public bool Attr_ReadOnly
        {
            get
            {
                return Is_SecurityAttr_PermissionSet(SecurityPermission.ReadOnly);
            }
            set
            {
                if (value)
                {
                    Set_SecurityAttr_Permission(SecurityPermission.ReadOnly);
                }
                else
                {
                    Clear_SecurityAttr_Permission(SecurityPermission.ReadOnly);
                }
            }
        }

        public FileInfoSecurity(UInt32 securityRaw)
        {
            _securityRaw = securityRaw;
        }

        /// <summary>
        /// Zeroing the raw word first clears the reserved byte, which neither parameter sets.
        /// </summary>
        public FileInfoSecurity(byte permissions, ushort fileVersion)
        {
            _securityRaw = 0;

            _permissions = permissions;
            _fileVersion = fileVersion;
        }

        /// <summary>
        /// Starting from zero, each true flag sets its bit and each false flag clears a bit that is
        /// already clear. The permissions byte therefore ends up holding exactly the chosen flags.
        /// </summary>
        public FileInfoSecurity(bool attr_Archive, bool attr_Dir, bool attr_Volume
                                , bool attr_System, bool attr_Hidden, bool attr_ReadOnly
                                , ushort fileVersion)
        {
            _securityRaw = 0;
            
            this.Attr_Archive = attr_Archive;
            this.Attr_Dir = attr_Dir;
            this.Attr_Volume = attr_Volume;
            this.Attr_System = attr_System;
            this.Attr_Hidden = attr_Hidden;
            this.Attr_ReadOnly = attr_ReadOnly;
            _fileVersion = fileVersion;
        }

        /// <summary>
        /// Returns true when any bit of perm is set in the permissions byte. A value that combines
        /// several bits therefore tests for any of them, not all.
        /// </summary>
        public bool Is_SecurityAttr_PermissionSet(SecurityPermission perm)
        {
            return ((_permissions & ((byte)perm)) > 0);
        }

        public void Set_SecurityAttr_Permission(SecurityPermission perm)
        {
            _permissions |= (byte)perm;
        }

        public void Clear_SecurityAttr_Permission(SecurityPermission perm)
        {
            // The complement is taken on the widened value and cut back to a byte, so clearing
            // 0x04 masks with 0xFB and keeps every other bit.
            _permissions &= (byte)~((byte)perm);
        }

        /// <summary>
        /// A missing fileversion attribute passes null to Convert.ToUInt16, which gives 0, so
        /// FileVersion becomes 0 and true is returned. Non-numeric or out-of-range text such as
        /// 70000 is caught, leaves FileVersion unchanged and returns false.
        /// </summary>
        public bool XmlRead(System.Xml.XmlNode node)
        {
            bool retVal = false;           

            try
            {
                this.FileVersion = Convert.ToUInt16(node.Attributes["fileversion"]?.Value);
                retVal = true;
            }
            catch (Exception)
            {
            }

            return(retVal);
        }

        /// <summary>
        /// Writes only the file version, as a decimal attribute on the writer's current element;
        /// permissions are not written. Any writer exception is swallowed and false is returned.
        /// </summary>
        public bool XmlWrite(XmlWriter writer)
        {
            bool retVal = false;

            try
            {
                writer.WriteAttributeString("fileversion", this.FileVersion.ToString());
                retVal = true;
            }
            catch (Exception)
            {
            }

            return(retVal);
        }
    }
}
