/*
 * Moves whole arrays of 8-, 16-, 32- or 64-bit elements through a PCI address, and leaves the
 * hardware transfer to subclasses through the array vread and vwrite hooks. The public read and
 * write methods check the access type, then go either to hardware or to an optional byte shadow
 * that mirrors what was last written. Init must run before any transfer, because it fixes the byte
 * size from ElementSize and NumElements and allocates the shadow when shadowing was requested in
 * the constructor. Single-value reads and writes from the base class become one-element array
 * calls, so subclasses only implement the array forms.
 */
using HwMgr.Devices;
using System;
using System.ComponentModel;

namespace HwMgr.Addresses.Pci
{
	public abstract class JumboPciAddress : PciAddress, IJumboAddress
	{
		/// <summary>
		/// ElementSize and NumElements are set from the XML properties, and Init turns their
		/// product into m_Size; for example, 4 and 256 give 1024 bytes.
		/// </summary>
		protected int m_ElementSize;
		protected int m_NumElements;
		/// <summary>
		/// Byte length of the shadow, and the bound that every shadow copy is clamped to.
		/// </summary>
		protected int m_Size;
		/// <summary>
		/// Fixed at construction; when false, shadow reads return zeros and writes leave no copy.
		/// </summary>
		private bool m_Shadow;
		/// <summary>
		/// Byte mirror of written data, indexed in bytes; Init creates it only when m_Shadow is
		/// true, and otherwise it stays null.
		/// </summary>
		byte[] jumboShadow;

		#region Abstract Access

		/// <summary>
		/// Subclass hooks that do the real transfer of count elements; startPos is passed through
		/// unchanged from the public read and write.
		/// </summary>
		protected abstract void vread(int count, byte[] valueArray, int startPos);
		protected abstract void vread(int count, UInt16[] valueArray, int startPos);
		protected abstract void vread(int count, UInt32[] valueArray, int startPos);
		protected abstract void vread(int count, UInt64[] valueArray, int startPos);
		protected abstract void vwrite(int count, byte[] valueArray, int startPos);
		protected abstract void vwrite(int count, UInt16[] valueArray, int startPos);
		protected abstract void vwrite(int count, UInt32[] valueArray, int startPos);
		protected abstract void vwrite(int count, UInt64[] valueArray, int startPos);

		#endregion Abstract Access

		#region Constructors

		public JumboPciAddress(HardwareDevice devIn, Boolean doShadowIn)
			: base(devIn)
		{
			m_Shadow = doShadowIn;
		}

		#endregion Constructors

		#region Properties

		public override AccessType DefaultAccess
		{
			get { return AccessType.ReadWrite; }
		}

		public override uint Size
		{
			get
			{
				// Computed on each get rather than cached, so it follows changes to ElementSize
				// and NumElements even before Init refreshes m_Size.
				return (uint)(NumElements * ElementSize);
			}
			set
			{
				//Setting Disallowed
			}
		}

		public int ByteSize
		{
			get
			{
				// Returns the value cached by Init, so it is 0 before Init and goes stale if
				// ElementSize or NumElements change afterwards.
				return m_Size;
			}
		}

		[XmlProperty("elementSize", false)]
		public int ElementSize
		{
			get
			{
				return m_ElementSize;
			}
			set
			{
				m_ElementSize = value;
			}
		}

		[XmlProperty("numElements", false)]
		public int NumElements
		{
			get
			{
				return m_NumElements;
			}
			set
			{
				m_NumElements = value;
			}
		}

		#endregion Properties

		#region Address Implementation

		/// <summary>
		/// Hardware is bypassed for write-only addresses, and for write-read addresses when the
		/// caller asks for a masked write, because then the last written data must come from the
		/// shadow; without shadowing that path yields zeros. On the shadow path startPos is an
		/// element index into the shadow, and value is filled from index 0.
		/// </summary>
		public void read(int count, byte[] value, int startPos, bool maskedWrite = false)
		{
			if (Access == AccessType.WriteOnly || ((Access == AccessType.WriteRead) && maskedWrite))
			{
				getShadow(value, count, startPos);
			}
			else
			{
				vread(count, value, startPos);
			}
		}

		/// <summary>
		/// Same routing as the byte overload, with count and startPos counted in UInt16 elements.
		/// </summary>
		public void read(int count, UInt16[] value, int startPos, bool maskedWrite = false)
		{
			if (Access == AccessType.WriteOnly || ((Access == AccessType.WriteRead) && maskedWrite))
			{
				getShadow(value, count, startPos);
			} 
			else
			{
				vread(count, value, startPos);
			}
		}

		public void read(int count, UInt32[] value, int startPos, bool maskedWrite = false)
		{
			if (Access == AccessType.WriteOnly || ((Access == AccessType.WriteRead) && maskedWrite))
			{
				getShadow(value, count, startPos);
			}
			else
			{
				vread(count, value, startPos);
			}
		}

		public void read(int count, UInt64[] value, int startPos, bool maskedWrite = false)
		{
			if (Access == AccessType.WriteOnly || ((Access == AccessType.WriteRead) && maskedWrite))
			{
				getShadow(value, count, startPos);
			}
			else
			{
				vread(count, value, startPos);
			}
		}
		/// <summary>
		/// Dispatches on the runtime element type, reads into a temporary array of that exact type
		/// through the matching overload, then copies the first count elements into value; for any
		/// other struct type nothing is read and value is left unchanged.
		/// </summary>
		public void read<DataType>(int count, DataType[] value, int startPos, bool maskedWrite = false) where DataType : struct
		{
            Type t = typeof(DataType);
            if (t == typeof(Byte))
            {
                Byte[] bytes = new Byte[count];
                this.read(count, bytes, startPos, maskedWrite);
                Array.Copy(bytes, value, count);
            }
            else if (t == typeof(UInt16))
            {
                UInt16[] ushorts = new UInt16[count];
                this.read(count, ushorts, startPos, maskedWrite);
                Array.Copy(ushorts, value, count);
            }
            else if (t == typeof(UInt32))
            {
                UInt32[] uints = new UInt32[count];
                this.read(count, uints, startPos, maskedWrite);
                Array.Copy(uints, value, count);
            }
            else if (t == typeof(UInt64))
            {
                UInt64[] ulongs = new UInt64[count];
                this.read(count, ulongs, startPos, maskedWrite);
                Array.Copy(ulongs, value, count);
            }
		}
		/// <summary>
		/// Read-only addresses silently drop the write. Hardware is written first and the shadow is
		/// updated after, so a vwrite that throws leaves the shadow unchanged.
		/// </summary>
		public void write(int count, byte[] valueArray, int startPos)
		{
			if (Access != AccessType.ReadOnly)
			{
				vwrite(count, valueArray, startPos);
				update(valueArray, count, startPos);
			}
		}

		public void write(int count, UInt16[] valueArray, int startPos)
		{
			if (Access != AccessType.ReadOnly)
			{
				vwrite(count, valueArray, startPos);
				update(valueArray, count, startPos);
			}
		}

		public void write(int count, UInt32[] valueArray, int startPos)
		{
			if (Access != AccessType.ReadOnly)
			{
				vwrite(count, valueArray,startPos);
				update(valueArray, count, startPos);
			}
		}

		public void write(int count, UInt64[] valueArray, int startPos)
		{
			if (Access != AccessType.ReadOnly)
			{
				vwrite(count, valueArray, startPos);
				update(valueArray, count, startPos);
			}
		}
        /// <summary>
        /// Mirrors the generic read: a read-only address returns before any copy, and otherwise the
        /// first count elements go into an array of the matching type and through the typed write;
        /// unsupported element types are ignored.
        /// </summary>
        public void write<DataType>(int count, DataType[] valueArray, int startPos) where DataType : struct
        {
            if (Access == AccessType.ReadOnly)
            {
                return;
            }
            Type t = typeof(DataType);
            if (t == typeof(Byte))
            {
                Byte[] bytes = new Byte[count];
                //Not reference or unsafe, slow-ish.
                Array.Copy(valueArray, bytes, count);
                this.write(count, bytes, startPos);
            }
            else if (t == typeof(UInt16))
            {
                UInt16[] ushorts = new UInt16[count];
                Array.Copy(valueArray, ushorts, count);
                this.write(count, ushorts, startPos);
            }
            else if (t == typeof(UInt32))
            {
                UInt32[] uints = new UInt32[count];
                Array.Copy(valueArray, uints, count);
                this.write(count, uints, startPos);
            }
            else if (t == typeof(UInt64))
            {
                UInt64[] ulongs = new UInt64[count];
                Array.Copy(valueArray, ulongs, count);
                this.write(count, ulongs, startPos);
            }

        }

		#endregion Address Implementation

		#region Override Base

		/// <summary>
		/// Must run after ElementSize and NumElements are set. The shadow is dropped and
		/// reallocated zero-filled on each call, so calling Init again discards everything mirrored
		/// so far.
		/// </summary>
		public override void Init()
		{
			base.Init();

			jumboShadow = null;
			m_Size = m_ElementSize * m_NumElements;
			if (m_Shadow == true)
			{
				jumboShadow = new byte[m_Size];
			}
		}

		#endregion Override Base

		#region Not Implemented Base Functions

		// The PciAddress is, annoyingly, both a byte and a uint32 address. 
		// The below functions we don't want to be supporting, 
		// but one seems to call the other.
		protected override void vread(out byte rtrn)
		{
			// The base class's single-value reads are served by a one-element array read at
			// position 0.
			byte[] ret = new byte[1];
			vread(1, ret, 0);
			rtrn = ret[0];
		}

		protected override void vread(out UInt16 value)
		{
			UInt16[] ret = new UInt16[1];
			vread(1, ret, 0);
			value = ret[0];
		}

		protected override void vread(out UInt32 value)
		{
			UInt32[] ret = new UInt32[1];
			vread(1, ret, 0);
			value = ret[0];
		}

		protected override void vread(out UInt64 value)
		{
			UInt64[] ret = new UInt64[1];
			vread(1, ret, 0);
			value = ret[0];
		}


		/// <summary>
		/// Single-value writes likewise become one-element array writes at position 0; they go
		/// straight to the hook and do not update the shadow.
		/// </summary>
		protected override void vwrite(byte value)
		{
			vwrite(1, new byte[1] { value }, 0);
		}

		protected override void vwrite(UInt16 value)
		{
			vwrite(1, new UInt16[1] { value }, 0);
		}

		protected override void vwrite(UInt32 value)
		{
			vwrite(1, new UInt32[1] { value }, 0);
		}

		protected override void vwrite(UInt64 value)
		{
			vwrite(1, new UInt64[1] { value }, 0);
		}
		#endregion Not Implemented Base Functions

		#region Jumbo-Specific Functions

		/// <summary>
		/// Copies shadow bytes into buffer starting at buffer index 0. The length is clamped so the
		/// copy never passes m_Size, and when startPos is at or past m_Size nothing is copied and
		/// buffer is left as it was.
		/// </summary>
		protected virtual void getShadow(byte[] buffer, int len, int startPos)
		{
			len = len/1;			//Normalizing the length to bytes
			startPos = startPos/1;
			if (m_Shadow == true)
			{
				if (len + startPos > m_Size)
				{
					len = m_Size - startPos;
				}

				if (startPos < m_Size)
				{
					Buffer.BlockCopy(jumboShadow, startPos, buffer, 0, len);
				}
			}
			else
			{
				Array.Clear(buffer, 0, len/1);		//Must clear in the type of our buffer!!
			}
		}

		/// <summary>
		/// Element counts become byte counts before clamping, since Buffer.BlockCopy works in
		/// bytes. For example, len 10 at startPos 4 with m_Size 24 asks for 20 bytes from offset 8,
		/// is clamped to 16 bytes, and yields eight UInt16 values.
		/// </summary>
		protected virtual void getShadow(UInt16[] buffer, int len, int startPos)
		{
			len = len*2;			//Normalizing the length to UInt16's
			startPos = startPos*2;
			if (m_Shadow == true)
			{
				if (len+startPos > m_Size)
				{
					len = m_Size - startPos;
				}

				if (startPos < m_Size)
				{
					Buffer.BlockCopy(jumboShadow, startPos, buffer, 0, len);
				}
			}
			else
			{
				// len was scaled to bytes above, so dividing by 2 turns it back into an element
				// count for Array.Clear.
				Array.Clear(buffer, 0, len/2);
			}
		}

		/// <summary>
		/// Works like the UInt16 overload with 4-byte elements: len 3 at startPos 2 becomes 12
		/// bytes from byte offset 8.
		/// </summary>
		protected virtual void getShadow(UInt32[] buffer, int len, int startPos)
		{
			len = len*4;			//Normalizing the length to UInt32's
			startPos = startPos * 4;
			if (m_Shadow == true)
			{
				if (len + startPos > m_Size)
				{
					len = m_Size - startPos;
				}
                //If there's no data to get, don't do anything
				if (startPos < m_Size)
				{
					Buffer.BlockCopy(jumboShadow, startPos, buffer, 0, len);
				}
			}
			else
			{
				Array.Clear(buffer, 0, len/4);
			}

		}

		/// <summary>
		/// Uses 8-byte elements, so startPos 1 means byte offset 8 in the shadow.
		/// </summary>
		protected virtual void getShadow(UInt64[] buffer, int len, int startPos)
		{
			len = len*8;			//Normalizing the length to UInt64's
			startPos = startPos *8;
			if (m_Shadow == true)
			{
				if (len + startPos > m_Size)
				{
					len = m_Size - startPos;
				}
				if (startPos < m_Size)
				{
					Buffer.BlockCopy(jumboShadow, startPos, buffer, 0, len);
				}
			}
			else
			{
				Array.Clear(buffer, 0, len/8);
			}
		}

		/// <summary>
		/// Copies the first len elements of data into the shadow at byte offset startPos times the
		/// element width, clamped to m_Size; with shadowing off, or with startPos past the end, it
		/// does nothing.
		/// </summary>
		protected virtual void update(byte[] data, int len, int startPos)
		{
			if (m_Shadow == true)
			{
				len = len/1;		//Normalizing the amount to be used to bytes
				startPos = startPos/1;
				if (len + startPos > m_Size)
				{
					len = m_Size - startPos;
				}

				if (startPos < m_Size)
				{
					Buffer.BlockCopy(data, 0, jumboShadow, startPos, len);
				}
			}
		}

		protected virtual void update(UInt16[] data, int len, int startPos)
		{
			if (m_Shadow == true)
			{
				len = len * 2;			//Normalizing the amount to be used to bytes
				startPos = startPos * 2;
				if (len + startPos > m_Size)
				{
					len = m_Size - startPos;
				}

				if (startPos < m_Size)
				{
					Buffer.BlockCopy(data, 0, jumboShadow, startPos, len);
				}
			}
		}

		/// <summary>
		/// Example: with m_Size 16, writing 3 UInt32 values at startPos 2 needs bytes 8 to 19, so
		/// only the first two values (8 bytes) land in the shadow and the third is dropped.
		/// </summary>
		protected virtual void update(UInt32[] data, int len, int startPos)
		{
			if (m_Shadow == true)
			{
				len = len * 4;			//Normalizing the amount to be used to bytes
				startPos = startPos * 4;
				if (len + startPos > m_Size)
				{
					len = m_Size - startPos;
				}

				if (startPos < m_Size)
				{
					Buffer.BlockCopy(data, 0, jumboShadow, startPos, len);
				}
			}
		}

		protected virtual void update(UInt64[] data, int len, int startPos)
		{
			if (m_Shadow == true)
			{
				len = len * 8;			//Normalizing the amount to be used to bytes
				startPos = startPos * 8;
				if (len + startPos > m_Size)
				{
					len = m_Size - startPos;
				}

				if (startPos < m_Size)
				{
					Buffer.BlockCopy(data, 0, jumboShadow, startPos, len);
				}
			}
		}

		#endregion Jumbo-Specific Functions
	}
}
