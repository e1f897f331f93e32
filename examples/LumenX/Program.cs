/*
 * Exercises the Linux hardware provider, interposer control, FPGA readiness and EEPROM store, DUT
 * data and event serialization once each, and prints what each step reads back. The shift chain is
 * set on InterposerControl.InterposerControlHardware before InterposerControl.Instance is first
 * used, and the socket state is read only after UpdateChain has run.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using AlbeRo.LumenX.Fpga;
using AlbeRo.LumenX.LinuxHardware;
using AlbeRo.LumenX.LxEvents;

// The host's part: discover the hardware, hand a shift chain to the interposer, and use it.
var hw = new LinuxDutProvider();
Console.WriteLine($"Found {hw.GetDuts().Count} DUT nodes, CRC engine: {hw.GetCrcControl() != null}");

// The second argument is the chain length divided by 8 with integer division, so a length of 100
// would give 12.
InterposerControl.InterposerControlHardware = new ShiftChain(hw.GetHardwareShiftChainControl(), InterposerControl.InterposerTotalShiftChainLength / 8);
var ic = InterposerControl.Instance;
ic.SetDefaults();
ic.ChangeLed(1, InterposerControl.Led.Green, true);
ic.SetVccSupplyVoltage(1, 3.3f);
Console.WriteLine($"Socket 1: green LED {ic.ReadLed(1, InterposerControl.Led.Green)}, VCC 3.3 V -> quad DAC word {File.ReadAllText(InterposerControl.GetQuadDacName())}, VCC raw DAC code {File.ReadAllText(InterposerControl.GetVccRawDacName())}");
ic.SetVccOCLimit(500);
Console.WriteLine($"VCC over-current limit {ic.CurrentVccOC_Threshold} mA -> quad DAC word {File.ReadAllText(InterposerControl.GetQuadDacName())}");

InterposerControl.InterposerControlHardware.UpdateChain();
var state = ic.GetDutHwState(1);
Console.WriteLine($"After UpdateChain, socket 1 reads: green LED {state.GreenLed}, VCC enable {state.VccEnable}, VCC power ok {state.VccPowerOk}, adapter present {state.AdapterPresent}, VCC {state.VccVoltage:0} mV, VIO {state.VioVoltage:0} mV");

var ready = new Ready();
Console.WriteLine($"FPGA fpga0 ready: {ready.IsReady("fpga0")}");
Console.WriteLine($"EEPROM write: {ready.WriteStore("fpga0", 0, new byte[] { 0x4C, 0x58, 1 })}, read back: {string.Join(" ", ready.ReadStore("fpga0", 0, 3))}");

var dutData = hw.GetDutData();
// The 7 ASCII bytes of "pattern" match the count of 7 here and the 7-byte buffer that is read back
// from DUT 1.
dutData.WriteToDuts(new[] { 1, 2 }, Encoding.ASCII.GetBytes("pattern"), 7);
var read = new byte[7];
dutData.ReadFromDut(1, read);
Console.WriteLine($"DUT data read back from DUT 1: {Encoding.ASCII.GetString(read)}");

// A serializer made for LumenXEvent can write a LumenXMqttEvent only when that type is known to
// it; otherwise WriteObject throws a SerializationException.
var serializer = new DataContractSerializer(typeof(LumenXEvent));
var stream = new MemoryStream();
serializer.WriteObject(stream, new LumenXMqttEvent { Topic = "lumenx/metrics", Record = "socket 1 ok" });
Console.WriteLine(Encoding.UTF8.GetString(stream.ToArray()));
hw.Dispose();
