using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial {
  /// <summary>
  /// This is a serial address that is a compound of the three addresses 
  /// described in assets, and operates in a sequence of calls to 
  /// latches and operations on the s2b port.
  /// The point of the exercise is to disambiguate or reassign the 
  /// assets in dut's that are not well integrated in HW (like the 4115).
  /// Such asics have good backend designs but are managed by
  /// themselves using a diagnostic port.
  /// The intent of the types is to present a unified/synthesized
  /// access point to the data space.
  /// The SpieServiceClient will imeplement communications
  /// with the SB2, and is assumed to be correct.
  /// </summary>
  public abstract class Sb2CompoundAddress : Sb2Address {

    // Latches, lists, and values to do all of the work.
    private List<ulong> m_SetupValues = new List<ulong>();
    private List<ulong> m_AccessValues = new List<ulong>();
    private List<ulong> m_StrobeValues = new List<ulong>();
    private List<ulong> m_CleanupValues = new List<ulong>();

    // Execution delay baseline.
    private bool m_DelayInitNeeded;
    /// <summary>
    /// Bus delay count taken from Delay; a value of zero means no NOP delay words are added
    /// anywhere.
    /// </summary>
    private ushort m_PauseCount;

    // Store the number of words we transmit ...
    private int  m_XmitCount;
    /// <summary>
    /// Widest bus word needed; it decides whether the single-value calls step up to a wider pack
    /// type.
    /// </summary>
    private uint m_XmitWidth;

    // Just like value names.
    private List<HwMgr.Latches.ControlLatch> m_SetupLatches;
    private List<HwMgr.Latches.ControlLatch> m_AccessLatches;
    private List<HwMgr.Latches.ControlLatch> m_StrobeLatches;
    private List<HwMgr.Latches.ControlLatch> m_CleanupLatches;

    public Sb2CompoundAddress(HardwareDevice hdwIn, EventWaitHandle abortHandle) : 
      base(hdwIn, abortHandle) {}
    #region asset methods
    public override AccessType DefaultAccess {
      get{ return AccessType.WriteOnly; }
    }

    /// <summary> Set up the lists of latches in our world. </summary>
    [XmlProperty("setuplist")]
    public InternalLatchList SetupList { get; set; }
    /// <summary> Access list setup. </summary>
    [XmlProperty("accesslist")]
    public InternalLatchList AccesssList { get; set; }
    /// <summary> Strobe latch list setup. </summary>
    [XmlProperty("strobelist")]
    public InternalLatchList StrobeList { get; set; }
    /// <summary> Cleanup list setup. </summary>
    [XmlProperty("cleanuplist")]
    public InternalLatchList CleanupList { get; set; }

    /// <summary>
    /// This pause value is used internally to describe the various data points
    /// as they are being organized into transmit buffers.  
    /// </summary>
   [XmlProperty("delay")]
    public int Delay {get; set;}
    #endregion // asset methods
    /// <summary> See stock method calls. </summary>
    public override void Init () {
      base.Init();

      // Setup the transaction data.  Should not change.
      m_PauseCount = (ushort) SBusDelayCount(Delay, DevSpeed);
      // Starts at 2 because DelayInit adds to it, and Init must reset it so a re-init does not
      // keep growing the total.
      m_XmitCount = 2;

      // NOTES:
      // Transactions should have a delay time inserted between each data phase.
      m_XmitWidth = 0;

      // Setup after all latches are initialized and their SBusAddresses are set.
      m_DelayInitNeeded = true;
    } // Init().

    /// <summary>
    /// Initialization has to be delayed because
    /// we expect the ControlLatches to initialize the
    /// SBusAddresses they point to.  
    /// This has to happen after all addresses are initialized.
    /// </summary>
    public void DelayInit () {
      // Cleared first so the nested vwrite and vread calls made below do not run DelayInit again.
      m_DelayInitNeeded = false;

      m_SetupLatches = new List<HwMgr.Latches.ControlLatch>();
      m_SetupValues.Clear();
      // SetupList must be set before the first access, or this loop throws on a null reference.
      foreach(var nameValue in SetupList.List){
        // Add extensions here because we should
        // only reference addresses from our extended device.
        m_SetupLatches.Add(
          HardwareManager.Instance.GetLatch(nameValue.Key + m_SerialDevice.ExtensionString)
          as HwMgr.Latches.ControlLatch);
        // Values are kept at the same index as their latch; every phase loop depends on the two
        // lists staying aligned.
        m_SetupValues.Add(nameValue.Value);
      }
      m_AccessLatches = new List<HwMgr.Latches.ControlLatch>();
      m_AccessValues.Clear();
      foreach(var nameValue in AccesssList.List){
        m_AccessLatches.Add(
          HardwareManager.Instance.GetLatch(nameValue.Key + m_SerialDevice.ExtensionString)
          as HwMgr.Latches.ControlLatch);
        m_AccessValues.Add(nameValue.Value);
      }
      m_StrobeLatches = new List<HwMgr.Latches.ControlLatch>();
      m_StrobeValues.Clear();
      foreach(var nameValue in StrobeList.List){
        m_StrobeLatches.Add(
          HardwareManager.Instance.GetLatch(nameValue.Key + m_SerialDevice.ExtensionString)
          as HwMgr.Latches.ControlLatch);
        m_StrobeValues.Add(nameValue.Value);
      }
      m_CleanupLatches = new List<HwMgr.Latches.ControlLatch>();
      m_CleanupValues.Clear();
      foreach(var nameValue in CleanupList.List){
        m_CleanupLatches.Add(
          HardwareManager.Instance.GetLatch(nameValue.Key + m_SerialDevice.ExtensionString)
          as HwMgr.Latches.ControlLatch);
        m_CleanupValues.Add(nameValue.Value);
      }

      // Delayed init for the latches already happened. 
      // We can use their result here, and then add one for ourselves.
      // Note that we do *NOT* have to do anything here.  
      // Our attempts to update the latches will be redirected.
      uint latchWidth;
      m_XmitCount += GetLatchInfo(m_SetupLatches.ToArray(), m_SetupValues.ToArray(),
                                  m_PauseCount, out latchWidth);
      m_XmitWidth = Math.Max(m_XmitWidth, latchWidth);
      m_XmitCount += GetLatchInfo(m_AccessLatches.ToArray(), m_AccessValues.ToArray(),
                                  m_PauseCount, out latchWidth);
      m_XmitWidth = Math.Max(m_XmitWidth, latchWidth);
      m_XmitCount += GetLatchInfo(m_StrobeLatches.ToArray(), m_StrobeValues.ToArray(),
                                  m_PauseCount, out latchWidth);
      m_XmitWidth = Math.Max(m_XmitWidth, latchWidth);
      m_XmitCount += GetLatchInfo(m_CleanupLatches.ToArray(), m_CleanupValues.ToArray(),
                                  m_PauseCount, out latchWidth);
      m_XmitWidth = Math.Max(m_XmitWidth, latchWidth);

      // Patch up to include pause value data.
      if (0 != m_PauseCount) {
        m_XmitCount += 1;
        // The NOP delay word carries a 16-bit count, so the width is raised to at least 16 bits
        // whenever a pause is used.
        if (16 > m_XmitWidth) {
          m_XmitWidth = 16;
        }
      }
    } // DelayInit().

    #region address private methods.
    // Non-buffered single shot calls ...
    protected override void vwrite(byte value) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }

      // If someone wants to write a wider number, take the slower path.
      if (m_XmitWidth > 16) {
        vwrite((uint) value);
        return;
      }

      var m_ReadTarget = default(ushort);
      vwriteValue(value, new WordPack(){cmdVal = 0, dataVal = 0}, m_ReadTarget);
    }
    protected override void vwrite(ushort value) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }

      // If someone wants to write a wider number, take the slower path.
      if (m_XmitWidth > 16) {
        vwrite((uint) value);
        return;
      }
      var m_ReadTarget = default(ushort);
      vwriteValue(value, new WordPack(){cmdVal = 0, dataVal = 0}, m_ReadTarget);
    }
    protected override void vwrite(uint value) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }

      // If someone wants to write a wider number, take the slower path.
      if (m_XmitWidth > 32) {
        vwrite((ulong) value);
        return;
      }

      var m_ReadTarget = default(uint);
      vwriteValue(value, new LongPack(){cmdVal = 0, dataVal = 0}, m_ReadTarget);
    }
    protected override void vwrite(ulong value) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }
      var m_ReadTarget = default(ulong);
      vwriteValue(value, new LongLongPack(){cmdVal = 0, dataVal = 0}, m_ReadTarget);
    }

    protected override void vread(out byte rtrn) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }

      // If someone wants to write a wider number, take the slower path.
      if (m_XmitWidth > 16) {
        uint lrgr;
        vread(out lrgr);
        rtrn = (byte) lrgr;
      }
      else {
        vreadValue<byte, WordPack, ushort>(out rtrn, new WordPack(){cmdVal = 0, dataVal = 0});
      }
    }
    protected override void vread(out ushort rtrn) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }

      // If someone wants to write a wider number, take the slower path.
      if (m_XmitWidth > 16) {
        uint lrgr;
        vread(out lrgr);
        rtrn = (ushort) lrgr;
      }
      else {
        vreadValue<ushort, WordPack, ushort>(out rtrn, new WordPack(){cmdVal = 0, dataVal = 0});
      }
    }
    protected override void vread(out uint rtrn) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }

      // If someone wants to write a wider number, take the slower path.
      if (m_XmitWidth > 32) {
        ulong lrgr;
        vread(out lrgr);
        rtrn = (uint) lrgr;
      }
      else {
        vreadValue<uint, LongPack, uint>(out rtrn, new LongPack(){cmdVal = 0, dataVal = 0});
      }
    }
    protected override void vread(out ulong rtrn) {
      // m_XmitWidth is tracked, but not used ...
      if (m_DelayInitNeeded) {
        DelayInit();
      }

      // The 64-bit pack is already the widest, so no width check is made.
      vreadValue<ulong, LongLongPack, ulong>(out rtrn, new LongLongPack(){cmdVal = 0, dataVal = 0});
    }

    // Buffered calls ... read needs unbuffered methods in package because we need to read it back
    protected override int vecho(byte value, int pause, List<DataPacket> stream) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }
      // Appends setup, access, data, strobe and cleanup words to the caller's stream and returns
      // how many were added.
      return vechoValue(value, pause, stream);
    }
    protected override int vecho(ushort value, int pause, List<DataPacket> stream) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }
      return vechoValue(value, pause, stream);
    }
    protected override int vecho(uint value, int pause, List<DataPacket> stream) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }
      return vechoValue(value, pause, stream);
    }
    protected override int vecho(ulong value, int pause, List<DataPacket> stream) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }
      return vechoValue(value, pause, stream);
    }

    // Buffer prep calls ...
    protected override int vinfo(byte value, int pause, out uint width) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }
      return vinfoValue(value, pause, out width);
    }
    protected override int vinfo(ushort value, int pause, out uint width) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }
      return vinfoValue(value, pause, out width);
    }
    protected override int vinfo(uint value, int pause, out uint width) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }
      return vinfoValue(value, pause, out width);
    }
    protected override int vinfo(ulong value, int pause, out uint width) {
      if (m_DelayInitNeeded) {
        DelayInit();
      }
      return vinfoValue(value, pause, out width);
    }
    #endregion // vwrite() etc ...

    #region Generic API calls ...
    private void vwriteValue<Type, PackType, DataType>(Type value, PackType pkg, DataType typeVar) 
      where PackType : struct, IPackInterface
      where DataType : struct {

      // Somewhere in how length works/is communicated, we need this number to be off by one.
      // NOTE:  It executes the tests at the bottom of vwriteValue ...

      // Setup the memory ...
      int totalPackages = m_XmitCount+1;
      List<PackType> stream = new List<PackType>();
      stream.Capacity = totalPackages;
      List<DataPacket> chunk = new List<DataPacket>();
      chunk.Capacity = totalPackages;

      //
      // Setup the package.
      //  Sbus_Select
      //     Spi device cs select + command width ...
      pkg.cmdVal = 2062;
      pkg.dataVal = (ushort) m_SerialDevice.DeviceAddress;
      stream.Add(pkg);

      // Setup Phase;
      //    Push the setup values ...
      for (int i = 0; i < m_SetupValues.Count; i++) {
        // deferSet appends its words to chunk, and MoveStream moves them into stream, converting
        // to the pack type.
        m_SetupLatches[i].deferSet(m_SetupValues[i], m_PauseCount, chunk);
        MoveStream<PackType, DataType>(chunk, stream);
      }
      // Access Phase
      for (int i = 0; i < m_AccessValues.Count; i++) {
        m_AccessLatches[i].deferSet(m_AccessValues[i], m_PauseCount, chunk);
        MoveStream<PackType, DataType>(chunk, stream);
      }
      // Interim part of today's package Value.
      //    SBus
      pkg.cmdVal = 2061;
      pkg.dataVal = Control;
      stream.Add(pkg);

      //   Spi data ...
      pkg.cmdVal = (ushort)((Marshal.SizeOf(typeof(Type)) * 8) << 8 | 27);  // SPI_WRITE_DATA
      //   Special speed field ...
      if (DataOrder.LsbFirst == Order) {
        // Adds the LSB-first flag to the data command word.
        pkg.cmdVal |= 32;
      }
      pkg.dataVal = SafeIntegerTypeConverter.ConvertTo<ulong>(value);
      stream.Add(pkg);

      // Last parts ...
      //     Flush the data path if necessary.
      if (0 != m_PauseCount) {
        // The pause lets the data settle before the strobe latches fire.
        pkg.cmdVal = 4175;  // SBUS_NOP_DELAY
        pkg.dataVal = m_PauseCount;
        stream.Add(pkg);
      }

      // Strobe Phase;
      for (int i = 0; i < m_StrobeValues.Count; i++) {
        m_StrobeLatches[i].deferSet(m_StrobeValues[i], m_PauseCount, chunk);
        MoveStream<PackType, DataType>(chunk, stream);
      }

      // Cleanup Phase;
      for (int i = 0; i < m_CleanupValues.Count; i++) {
        m_CleanupLatches[i].deferSet(m_CleanupValues[i], m_PauseCount, chunk);
        MoveStream<PackType, DataType>(chunk, stream);
      }

      //     If the last length of nop is a pad, take it out
      pkg = stream[stream.Count - 1];  // SBUS_NOP_DELAY
      if (4175 == pkg.cmdVal) {
        stream.RemoveAt(stream.Count-1);
      }

      // Prep the data buffer.
      using(var packet = new SpieDataBuffer<PackType>(stream.Count)) {
        // NOTE: This is where the zero length command will break the code.
        SetupHeader<PackType>(packet, stream.Count);

        // Fill data buffer array.
        for (int i = 0; i < stream.Count; i++) {
          packet.data[i].cmdVal = stream[i].cmdVal;
          packet.data[i].dataVal = stream[i].dataVal;
        }

        // Send data.
        SetupBlockingIo();
        try {
          BufferMgr.WriteWait(
            // Since this is a single shot, we use 32 bit API version.
            packet, packet.Size, BufferIoCtrl, -1); 
        }
        catch (Exception exc) {
          // A failed transfer is time-stamped and passed on to the caller.
          SerialAddressBufferMgr.TimeStampRuntimeError(
            "Sb2CompoundAddress::vwriteValue(), " + exc.Message);
        }
      }
    }

    private void vwriteArray<Type, PackType, DataType>(int count, Type[] valueArray, PackType pkg) 
      where PackType : struct, IPackInterface
      where Type : struct
      where DataType : struct {

      // Setup the memory ...
      int totalPackages = count*m_XmitCount + 1;
      List<PackType> stream = new List<PackType>();
      stream.Capacity = totalPackages;
      List<DataPacket> chunk = new List<DataPacket>();
      chunk.Capacity = totalPackages;

      //
      // Setup the package.
      //  Sbus_Select
      //     Spi device cs select + command width ...
      pkg.cmdVal = 2062;
      pkg.dataVal = (ushort) m_SerialDevice.DeviceAddress;
      stream.Add(pkg);

      // Setup Phase;
      //    Push the setup values ...
      for (int i = 0; i < m_SetupValues.Count; i++) {
        m_SetupLatches[i].deferSet(m_SetupValues[i], m_PauseCount, chunk);
        MoveStream<PackType, DataType>(chunk, stream);
      }

      for (int j = 0; j < count; j++) {
        // Access Phase
        for (int i = 0; i < m_AccessValues.Count; i++) {
          m_AccessLatches[i].deferSet(m_AccessValues[i], m_PauseCount, chunk);
          MoveStream<PackType, DataType>(chunk, stream);
        }
        // Interim part of today's package Value.
        vecho(valueArray[j], m_PauseCount, chunk);
        MoveStream<PackType,DataType>(chunk, stream);
        // Strobe Phase;
        for (int i = 0; i < m_StrobeValues.Count; i++) {
          m_StrobeLatches[i].deferSet(m_StrobeValues[i], m_PauseCount, chunk);
          MoveStream<PackType, DataType>(chunk, stream);
        }
      }

      // Cleanup Phase;
      for (int i = 0; i < m_CleanupValues.Count; i++) {
        m_CleanupLatches[i].deferSet(m_CleanupValues[i], m_PauseCount, chunk);
        MoveStream<PackType, DataType>(chunk, stream);
      }

      //     If the last length of nop is a pad, take it out
      pkg = stream[stream.Count - 1];  // SBUS_NOP_DELAY
      if (4175 == pkg.cmdVal) {
        stream.RemoveAt(stream.Count-1);
      }

      // Prep the data buffer.
      using(var packet = new SpieDataBuffer<PackType>(stream.Count)) {
        // NOTE: This is where the zero length command will break the code.
        SetupHeader<PackType>(packet, stream.Count);

        // Fill data buffer array.
        for (int i = 0; i < stream.Count; i++) {
          packet.data[i].cmdVal = stream[i].cmdVal;
          packet.data[i].dataVal = stream[i].dataVal;
        }

        // Send data.
        SetupBlockingIo();
        try {
          BufferMgr.WriteWait(
            packet, packet.Size, BufferIoCtrl, -1); 
        }
        catch (Exception exc) {
          SerialAddressBufferMgr.TimeStampRuntimeError(
            "Sb2CompoundAddress::vwriteArray(), " + exc.Message);
        }
      }
    }

    // Non-buffered read helper.
    private void vreadValue<Type, PackType, DataType>(out Type value, PackType pkg) 
      where PackType : struct, IPackInterface
      where Type : struct
      where DataType : struct {

      // Initialize.
      value = new Type();

      // Setup the memory ...
      int totalPackages = m_XmitCount + 1;
      List<PackType> stream = new List<PackType>();
      stream.Capacity = totalPackages;
      List<DataPacket> chunk = new List<DataPacket>();
      chunk.Capacity = totalPackages;

      //
      // Setup the package.
      //  Sbus_Select
      //     Spi device cs select + command width ...
      pkg.cmdVal = 2062;
      pkg.dataVal = (ushort) m_SerialDevice.DeviceAddress;
      stream.Add(pkg);

      // Setup Phase;
      //    Push the setup values ...
      for (int i = 0; i < m_SetupValues.Count; i++) {
        m_SetupLatches[i].deferSet(m_SetupValues[i], m_PauseCount, chunk);
        MoveStream<PackType,DataType>(chunk, stream);
      }
      // Access Phase
      for (int i = 0; i < m_AccessValues.Count; i++) {
        m_AccessLatches[i].deferSet(m_AccessValues[i], m_PauseCount, chunk);
        MoveStream<PackType, DataType>(chunk, stream);
      }
      // Interim part of today's package Value.
      //    SBus
      pkg.cmdVal = 2061;
      pkg.dataVal = Control;
      stream.Add(pkg);

      // RETURN value
      int returnIndex = stream.Count;
      // Spi data ...
      pkg.cmdVal = (ushort)((Marshal.SizeOf(typeof(Type)) * 8) << 8 | 27);  // SPI_WRITE_DATA
      // Special speed field ...
      if (DataOrder.LsbFirst == Order) {
        pkg.cmdVal |= 32;
      }

      // Here we may have to get this from the shadow ...
      if (AccessType.ReadOnly == Access || AccessType.WriteRead == Access) {
        // For read-only or write-read access, the shadow value is shifted out so the register
        // keeps its contents while being read.
        Shadow.GetShadow(out value);
      }

      pkg.dataVal = SafeIntegerTypeConverter.ConvertTo<ulong>(value);
      stream.Add(pkg);

      // Last parts ...
      //     Flush the data path if necessary.
      if (0 != m_PauseCount) {
        pkg.cmdVal = 4175;  // SBUS_NOP_DELAY
        pkg.dataVal = m_PauseCount;
        stream.Add(pkg);
      }

      // Strobe Phase;
      for (int i = 0; i < m_StrobeValues.Count; i++) {
        m_StrobeLatches[i].deferSet(m_StrobeValues[i], m_PauseCount, chunk);
        MoveStream<PackType, DataType>(chunk, stream);
      }

      // Cleanup Phase;
      for (int i = 0; i < m_CleanupValues.Count; i++) {
        m_CleanupLatches[i].deferSet(m_CleanupValues[i], m_PauseCount, chunk);
        MoveStream<PackType, DataType>(chunk, stream);
      }

      //     If the last length of nop is a pad, take it out
      pkg = stream[stream.Count - 1];  // SBUS_NOP_DELAY
      if (4175 == pkg.cmdVal) {
        stream.RemoveAt(stream.Count-1);
      }

      // Build a place to put return data.
      var returnValue = new DataType[stream.Count];

      // Do the send/receive.
      using (var packet = new SpieDataBuffer<PackType>(stream.Count)) {
        // NOTE: This is where the zero length command will break the code.
        SetupHeader<PackType>(packet, stream.Count);

        // Fill data buffer array.
        for (int i = 0; i < stream.Count; i++) {
          packet.data[i].cmdVal = stream[i].cmdVal;
          packet.data[i].dataVal = stream[i].dataVal;
        }
        SetupBlockingIo();
        try {
          BufferMgr.ReadWait(packet, 
            packet.Size, returnValue, (uint) (stream.Count*Marshal.SizeOf(typeof(DataType))),
            BufferIoCtrl, -1);
        }
        catch (Exception exc) {
          SerialAddressBufferMgr.TimeStampRuntimeError(
            "Sb2CompoundAddress::vreadValue, " + exc.Message);
        }
      }

      // Convert the reply packet value into the return value.
      // The return value is where our data really was (output of SPI module).
      value = SafeIntegerTypeConverter.ConvertTo<Type>(returnValue[returnIndex]);
    }

    // Buffer prep helpers.
    private int vechoValue<Type>(Type value, int pause, List<DataPacket> stream) where Type : struct {
      int count = 0;
      // Setup Phase;
      for (int i = 0; i < m_SetupValues.Count; i++) {
        count += m_SetupLatches[i].deferSet(m_SetupValues[i], pause, stream);
      }
      // Access Phase
      for (int i = 0; i < m_AccessValues.Count; i++) {
        count += m_AccessLatches[i].deferSet(m_AccessValues[i], pause, stream);
      }
      // Interim part of today's package Value.
      count += base.vecho(value, pause, stream);
      // Strobe Phase;
      for (int i = 0; i < m_StrobeValues.Count; i++) {
        count += m_StrobeLatches[i].deferSet(m_StrobeValues[i], pause, stream);
      }

      // Cleanup Phase;
      for (int i = 0; i < m_CleanupValues.Count; i++) {
        count += m_CleanupLatches[i].deferSet(m_CleanupValues[i], pause, stream);
      }
      return count;
    }

    // Get description data points.
    private int vinfoValue<Type>(Type value, int pause, out uint width) where Type : struct {
      // Total
      uint partWidth;
      int total = base.vinfo(value, pause, out width);
      total += GetLatchInfo(m_SetupLatches.ToArray(), m_SetupValues.ToArray(), pause, out partWidth);
      width = Math.Max(width, partWidth);
      total += GetLatchInfo(m_AccessLatches.ToArray(), m_AccessValues.ToArray(), pause, out partWidth);
      width = Math.Max(width, partWidth);
      total += GetLatchInfo(m_StrobeLatches.ToArray(), m_StrobeValues.ToArray(), pause, out partWidth);
      width = Math.Max(width, partWidth);
      total += GetLatchInfo(m_CleanupLatches.ToArray(), m_CleanupValues.ToArray(), pause, out partWidth);
      width = Math.Max(width, partWidth);
      return total;
    }
    #endregion // Generic API calls ...
  } // Sb2CompoundAddress class.
} //HwMgr.Addresses namespace.
