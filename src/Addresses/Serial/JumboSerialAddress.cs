using System;
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial {
  /// <summary>
  /// Address from the JumboAddress class, this serial implementation.
  /// This Jumbo writes to an underlying buffer without trying to
  /// remember what the value at an index was. In general, Jumbo's are
  /// write only. Reads will be serviced from an shadow buffer. The shadow
  /// buffer also be used in read-modify-write operations to insure that
  /// clock and other bits are not cleared by accident, since Jumbo is
  /// write only.
  /// 
  /// Best practice for Jumbo's is to always maintain a shadow memory
  /// to work against.
  /// 
  /// This version of JumboSerialAddress makes the underlying
  /// buffer optional. If you do not need shadows, or more likely
  /// you have no room to store that much data, then don't shadow.
  /// If you don't need to shadow any data, but you'd like to read and write,
  /// use JumboRamAddress. The intent is for this JumboSerialAddress 
  /// to be fairly thin since JumboRamAddress will push all of the data 
  /// into the other address type.
  /// 
  /// For a do-nothing stub address, don't read or write.
  /// Someone will need to provide the vread() and vwrite()
  /// methods in derivations of this class.
  /// 
  /// Upon completion of a buffered write, the shadow
  /// will also need to be updated to reflect the new buffer state.
  /// </summary>
  [SimulationType(typeof(JumboRamAddress))]
  public abstract class JumboSerialAddress : SerialAddress, IJumboAddress{

    // Data for this Jumbo.
    protected int m_ElementSize = 0;
    /// <summary>
    /// Element count; Init multiplies it by ElementSize to get the byte size, so both must be set
    /// before Init runs.
    /// </summary>
    protected int m_NumElements = 0;
    /// <summary>
    /// Byte size of the Jumbo, fixed at Init; every shadow copy is clipped to this many bytes.
    /// </summary>
    protected int m_Size = 0;

    // Shadow state.
    private bool m_Shadow;
    /// <summary>
    /// Null unless shadowing is on and Init has run; it holds raw bytes, so wider element types
    /// address it by byte offset.
    /// </summary>
    private byte[] m_JumboShadow;

    /// <summary> Virtual protected read *see* read() method.</summary>
    protected abstract void vread(int count, byte[] valueArray, int startPos);
    protected abstract void vread(int count, ushort[] valueArray, int startPos);
    protected abstract void vread(int count, uint[] valueArray, int startPos);
    protected abstract void vread(int count, ulong[] valueArray, int startPos);

    /// <summary> Virtual protected write *see* write() method.</summary>
    protected abstract void vwrite(int count, byte[] valueArray, int startPos);
    protected abstract void vwrite(int count, ushort[] valueArray, int startPos);
    protected abstract void vwrite(int count, uint[] valueArray, int startPos);
    protected abstract void vwrite(int count, ulong[] valueArray, int startPos);

    // Constructor(s).
    protected JumboSerialAddress(HardwareDevice devIn, EventWaitHandle abortHandle, bool doShadowIn) : 
      base(devIn, abortHandle){

      // Only recorded here; the shadow array itself is allocated in Init once the sizes are known.
      m_Shadow = doShadowIn;
    }

    #region public access methods
    /// <summary> Size of Jumbo. </summary>
    public int ByteSize {
      // Stays zero until Init runs, even when ElementSize and NumElements are already set.
      get{ return m_Size; }
    }

    /// <summary> Jumbo's are write only devices. </summary>
    public override AccessType DefaultAccess {
      get{ return AccessType.WriteOnly; }
    }

    /// <summary> Size of one element, 
    /// a.k.a. the bit-width of one chunk of data. </summary>
    [XmlProperty("elementSize")]
    public int ElementSize {
      get{ return m_ElementSize; }
      set{ m_ElementSize = value; }
    }

    /// <summary> Number of elements in the Jumbo. </summary>
    [XmlProperty("numElements")]
    public int NumElements {
      get{ return m_NumElements; }
      set{ m_NumElements = value; }
    }
    #endregion

    #region IJumboAddress methods
    /// <summary> Buffered read method. </summary>
    /// <param name="count"> Number of bytes to bulk read. </param>
    /// <param name="value">Initialized array, Number elements = count </param>
    /// <param name="startPos"> Pretty pointless ... </param>
    /// <param name="maskedWrite">
    /// True indicates that a shadow read is desired because the write is masked.
    /// In that case, we want the auto-register corresponding to this buffer,
    /// and the shadow buffer holds that.
    /// 
    /// Since we write only to jumbos, while still allowing read commands,
    /// offer up the shadow buffer as a possible value space.
    /// </param>
    public void read(int count, byte[] value, int startPos, bool maskedWrite = false) {
      // A write-only Jumbo cannot be read back, so reads come from the shadow; a masked write on a
      // write-read Jumbo also needs the last written value rather than live hardware.
      if (AccessType.WriteOnly == Access || (AccessType.WriteRead == Access &&  maskedWrite)){
        getShadow(value, count, startPos);
      }
      else {
        vread(count, value, startPos);
      }
    }
    public void read(int count, ushort[] value, int startPos, bool maskedWrite = false) {
      if (AccessType.WriteOnly == Access || (AccessType.WriteRead == Access &&  maskedWrite))
      {
        getShadow(value, count, startPos);
      }
      else {
        vread(count, value, startPos);
      }
    }
    public void read(int count, uint[] value, int startPos, bool maskedWrite = false) {
      if (AccessType.WriteOnly == Access || (AccessType.WriteRead == Access &&  maskedWrite)) {
        getShadow(value, count, startPos);
      }
      else {
        vread(count, value, startPos);
      }
    }
    public void read(int count, ulong[] value, int startPos, bool maskedWrite = false) {
      if (AccessType.WriteOnly == Access || (AccessType.WriteRead == Access &&  maskedWrite)) {
        getShadow(value, count, startPos);
      }
      else {
        vread(count, value, startPos);
      }
    }
    /// <summary>
    /// Only byte, ushort, uint and ulong are handled; any other struct type returns without
    /// touching value.
    /// </summary>
    public void read<DataType>(int count, DataType[] value, int startPos, bool maskedWrite = false) where DataType : struct {
      Type dataType = typeof(DataType);

      if (typeof(byte) == dataType) {
        byte[] data = new byte[count];
        read (count, data, startPos, maskedWrite);
        // The staging array holds count elements, so value must hold at least count elements or
        // Array.Copy throws.
        System.Array.Copy (data, value, count);
        return;
      }
      if (typeof(ushort) == dataType) {
        ushort[] data = new ushort[count];
        read (count, data, startPos, maskedWrite);
        System.Array.Copy (data, value, count);
        return;
      }
      if (typeof(uint) == dataType) {
        uint[] data = new uint[count];
        read (count, data, startPos, maskedWrite);
        System.Array.Copy (data, value, count);
        return;
      }
      if (typeof(ulong) == dataType) {
        ulong[] data = new ulong[count];
        read (count, data, startPos, maskedWrite);
        System.Array.Copy (data, value, count);
        return;
      }
    }

    /// <summary> Buffered write method. </summary>
    /// <param name="count"> Number of bytes to bulk write. </param>
    /// <param name="valueArray">The data values to send, Number elements = count</param>
    /// <param name="startPos"> Pretty pointless ... </param>
    public void write(int count, byte[] valueArray, int startPos) {
      // A read-only Jumbo silently ignores writes and leaves the shadow untouched.
      if (AccessType.ReadOnly != Access) {
        vwrite(count, valueArray, startPos);
        // The shadow is updated only after vwrite returns, so if vwrite throws the shadow keeps
        // its old contents.
        update(valueArray, count, startPos);
      }
    }
    public void write(int count, ushort[] valueArray, int startPos) {
      if (AccessType.ReadOnly != Access) {
      vwrite(count, valueArray, startPos);
      update(valueArray, count, startPos);
      }
    }
    public void write(int count, uint[] valueArray, int startPos) {
      if (AccessType.ReadOnly != Access) {
        vwrite(count, valueArray, startPos);
        update(valueArray, count, startPos);
      }
    }
    public void write(int count, ulong[] valueArray, int startPos) {
      if (AccessType.ReadOnly != Access) {
        vwrite(count, valueArray, startPos);
        update(valueArray, count, startPos);
      }
    }

    /// <summary>
    /// Unsupported element types fall through every branch and nothing is written.
    /// </summary>
    public void write<DataType>(int count, DataType[] valueArray, int startPos) where DataType : struct {
      if (AccessType.ReadOnly == Access) {
        return;
      }

      Type dataType = typeof(DataType);

      if (typeof(byte) == dataType) {
        byte[] data = new byte[count];
        // Array.Copy between DataType[] and the concrete array works only because DataType was
        // just matched to that same element type.
        System.Array.Copy (valueArray, data, count);
        write (count, data, startPos);
        return;
      }
      if (typeof(ushort) == dataType) {
        ushort[] data = new ushort[count];
        System.Array.Copy (valueArray, data, count);
        write (count, data, startPos);
        return;
      }
      if (typeof(uint) == dataType) {
        uint[] data = new uint[count];
        System.Array.Copy (valueArray, data, count);
        write (count, data, startPos);
        return;
      }
      if (typeof(ulong) == dataType) {
        ulong[] data = new ulong[count];
        System.Array.Copy (valueArray, data, count);
        write (count, data, startPos);
        return;
      }
    }
    #endregion // IJumboAddress methods.

    /// <summary> Internal Init method that things call. </summary>
    public override void Init() {
      base.Init();

      m_JumboShadow = null;
      // For example, ElementSize 4 and NumElements 1024 give m_Size 4096 bytes of shadow.
      m_Size = m_ElementSize * m_NumElements;
      if (m_Shadow) {
        // Init runs again on re-init, and the shadow is then reallocated zero-filled, so
        // previously shadowed values are lost.
        m_JumboShadow = new byte[m_Size];
      }
    } // Init().

    #region Address's non-buffered methods
    // Avoid these because they take a long time ...
    //     Don't try and pass these up to lower levels.
    protected override void vread(out byte rtrn) {
      // Single values go through the array overloads, so each costs a full buffered transfer.
      byte[] trn = new byte[1];

      vread(1, trn, 0 );
      rtrn = trn[0];
    }

    protected override void vread(out ushort value) {
      ushort[] valueArray = new ushort[1];

      vread(1, valueArray, 0);
      value = valueArray[0];
    }

    protected override void vread(out uint value) {
      uint[] valueArray = new uint[1];

      vread(1, valueArray, 0);
      value = valueArray[0];
    }

    protected override void vread(out ulong value) {
      ulong[] valueArray = new ulong[1];

      vread(1, valueArray, 0);
      value = valueArray[0];
    }

    protected override void vwrite(byte value) {
      vwrite(1, new byte[]{value}, 0);
    }

    protected override void vwrite(ushort value) {
      vwrite(1, new ushort[]{value}, 0);
    }

    protected override void vwrite(uint value) {
      vwrite(1, new uint[]{value}, 0);
    }

    protected override void vwrite(ulong value) {
      vwrite(1, new ulong[]{value}, 0);
    }
    #endregion

    #region shadow accessors
    protected virtual void getShadow(byte[] buffer, int len, int startPos) {
      // Squash the warning
      len = len;
      startPos = startPos;

      if (m_Shadow) {
        if(len+startPos > m_Size){
          len = m_Size - startPos;
        }
        if (startPos < m_Size) {
         System.Buffer.BlockCopy(m_JumboShadow, startPos, buffer, 0, len);
        }
      }
      else {
        // Without a shadow, reads of a write-only Jumbo return zeros rather than failing.
        System.Array.Clear(buffer, 0, len/1);
      }
    }
    /// <summary>
    /// len and startPos arrive as element counts and are scaled to bytes, because Buffer.BlockCopy
    /// and m_Size both work in bytes.
    /// </summary>
    protected virtual void getShadow(ushort[] buffer, int len, int startPos) {
      // Count is in Ts.
      len = len*2;
      startPos = startPos*2;

      if (m_Shadow) {
        // Clipping keeps the copy inside the shadow; for example, m_Size 4096 with start 4000 and
        // len 200 copies only 96 bytes.
        if(len+startPos > m_Size){
          len = m_Size - startPos;
        }
        if (startPos < m_Size) {
          System.Buffer.BlockCopy(m_JumboShadow, startPos, buffer, 0, len);
        }
      }
      else {
        // len is already in bytes here, so dividing by the element size turns it back into the
        // element count that Array.Clear expects.
        System.Array.Clear(buffer, 0, len/2);
      }
    }
    protected virtual void getShadow(uint[] buffer, int len, int startPos) {
      // Count is in Ts.
      len = len*4;
      startPos = startPos*4;

      if (m_Shadow) {
        // For example, 10 uints from index 1020 of a 4096-byte shadow are 40 bytes at offset 4080,
        // clipped to 16 bytes.
        if(len+startPos > m_Size){
          len = m_Size - startPos;
        }
        if (startPos < m_Size) {
          System.Buffer.BlockCopy(m_JumboShadow, startPos, buffer, 0, len);
        }
      }
      else {
        System.Array.Clear(buffer, 0, len/4);
      }
    }
    protected virtual void getShadow(ulong[] buffer, int len, int startPos) {
      // Count is in Ts.
      len = len*8;
      startPos = startPos*8;

      if (m_Shadow) {
        if(len+startPos > m_Size){
          len = m_Size - startPos;
        }
        if (startPos < m_Size) {
          System.Buffer.BlockCopy(m_JumboShadow, startPos, buffer, 0, len);
        }
      }
      else {
        System.Array.Clear(buffer, 0, len/8);
      }
    }

    /// <summary>
    /// Writes that start past the end of the shadow are dropped from it, and writes that overrun it
    /// are truncated.
    /// </summary>
    protected virtual void update(byte[] data, int len, int startPos) {
      if (m_Shadow) {
        // Squash warning
        len = len;
        startPos = startPos;

        if(len+startPos > m_Size){
          len = m_Size - startPos;
        }
        if (startPos < m_Size) {
        System.Buffer.BlockCopy(data, 0, m_JumboShadow, startPos, len);
        }
      }
    }
    protected virtual void update(ushort[] data, int len, int startPos) {
      if (m_Shadow) {
        // Count is in Ts.
        len = len*2;
        // Same byte scaling as getShadow, so reads and updates address identical shadow bytes.
        startPos = startPos*2;

        if(len+startPos > m_Size){
          len = m_Size - startPos;
        }
        if (startPos < m_Size) {
        System.Buffer.BlockCopy(data, 0, m_JumboShadow, startPos, len);
        }
      }
    }
    protected virtual void update(uint[] data, int len, int startPos) {
      if (m_Shadow) {
        // Count is in Ts.
        len = len*4;
        startPos = startPos*4;

        if(len+startPos > m_Size){
          len = m_Size - startPos;
        }
        if (startPos < m_Size) {
        System.Buffer.BlockCopy(data, 0, m_JumboShadow, startPos, len);
        }
      }
    }
    protected virtual void update(ulong[] data, int len, int startPos) {
      if (m_Shadow) {
        // Count is in Ts.
        len = len*8;
        startPos = startPos*8;

        if(len+startPos > m_Size){
          len = m_Size - startPos;
        }
        if (startPos < m_Size) {
        System.Buffer.BlockCopy(data, 0, m_JumboShadow, startPos, len);
        }
      }
    }
    #endregion
  } // JumboSerialAddress class.
} // HwMgr.Addresses namespace.
