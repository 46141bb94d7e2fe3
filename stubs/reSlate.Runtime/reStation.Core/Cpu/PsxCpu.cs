// Stand-in for the reSlate runtime's console CPU: guest RAM, registers, I/O registers, pads, cycles and the compiled modules it runs; it interprets no instructions.
using System.Buffers.Binary;
using reStation.Contracts;
using reStation.Core.Aot;
using reStation.Core.DiscIngestion;
using reStation.Core.Gpu;

namespace reStation.Core.Cpu;

public sealed class PsxCpu : IReStationCpuEx
{
    private const uint RamMask = PsxBus.RamSize - 1;
    // RAM and its mirrors fill the first 8 MiB of the physical space.
    private const uint RamWindowEnd = 0x0080_0000;
    private const uint GpuStatAddress = 0x1F80_1814;
    private const uint SpuBase = 0x1F80_1C00;

    private readonly List<IRecompModule> _modules = [];
    private long _compiledDispatchCount;
    private long _interpreterFallbackCount;

    public PsxCpu()
    {
        NextEventCycle = Gpu.NextVBlankCycle;
    }

    public ReStationLogger? Logger { get; init; }
    public PsxBus Bus { get; } = new();
    public PsxGpu Gpu { get; } = new();
    public PsxSpu Spu { get; } = new();
    public PsxCdRom CdRom { get; } = new();
    public PsxJoypad Joypad { get; } = new();

    /// <summary>The disc the runtime has attached, or null.</summary>
    public DiscManifest? Disc { get; private set; }

    public uint[] R { get; } = new uint[32];
    public uint Hi { get; set; }
    public uint Lo { get; set; }
    public uint Pc { get; set; }
    public uint Cop0Sr { get; set; }

    /// <summary>Guest RAM (the bus's array).</summary>
    public Span<byte> Ram => Bus.Ram;

    public long TotalCycles { get; set; }

    /// <summary>When not zero, a sub-tick slice stops (and unwinds) once TotalCycles reaches it.</summary>
    public long SubTickDeadlineCycle { get; set; }

    /// <summary>A slice polls events once TotalCycles reaches this cycle.</summary>
    public long NextEventCycle { get; set; }

    /// <summary>True from BeginSubTickFrame until the sub-tick slice returns.</summary>
    public bool InSubTickRender { get; private set; }

    /// <summary>Asks the renderer to skip the polygon rasterization of the frame's draw.</summary>
    public bool SkipPolygonRasterization { get; set; }

    /// <summary>When set, the running slice stops at the next dispatch boundary.</summary>
    public bool ShouldUnwind { get; set; }

    public bool ExitRequested { get; private set; }

    // ---------- Guest memory ----------

    public byte Read8(uint address)
    {
        if (TryRamOffset(address, out var offset))
        {
            return Bus.Ram[offset];
        }

        var phys = ToPhysical(address);
        return (byte)(ReadIo16(phys & ~1u) >> (int)((phys & 1) * 8));
    }

    public ushort Read16(uint address)
    {
        if (TryRamOffset(address, out var offset))
        {
            return offset + 2 <= PsxBus.RamSize
                ? BinaryPrimitives.ReadUInt16LittleEndian(Bus.Ram.AsSpan((int)offset))
                : (ushort)(Bus.Ram[offset] | (Bus.Ram[(offset + 1) & RamMask] << 8));
        }

        return ReadIo16(ToPhysical(address));
    }

    public uint Read32(uint address)
    {
        if (TryRamOffset(address, out var offset))
        {
            if (offset + 4 <= PsxBus.RamSize)
            {
                return BinaryPrimitives.ReadUInt32LittleEndian(Bus.Ram.AsSpan((int)offset));
            }

            return Read16(address) | ((uint)Read16(address + 2) << 16);
        }

        return ReadIo32(ToPhysical(address));
    }

    public void Write8(uint address, byte value)
    {
        if (TryRamOffset(address, out var offset))
        {
            Bus.Ram[offset] = value;
            Bus.RaiseRamWrite(offset, 1);
        }
        // Byte writes to I/O registers are dropped: the registers kept here are 16 or 32 bits wide.
    }

    public void Write16(uint address, ushort value)
    {
        if (TryRamOffset(address, out var offset))
        {
            Bus.Ram[offset] = (byte)value;
            Bus.Ram[(offset + 1) & RamMask] = (byte)(value >> 8);
            Bus.RaiseRamWrite(offset, 2);
            return;
        }

        WriteIo16(ToPhysical(address), value);
    }

    public void Write32(uint address, uint value)
    {
        if (TryRamOffset(address, out var offset))
        {
            for (var i = 0u; i < 4; i++)
            {
                Bus.Ram[(offset + i) & RamMask] = (byte)(value >> (int)(i * 8));
            }

            Bus.RaiseRamWrite(offset, 4);
            return;
        }

        var phys = ToPhysical(address);
        if (phys == GpuStatAddress)
        {
            Gpu.WriteGp1(value);
        }
        else if (IsSpu(phys))
        {
            WriteIo16(phys, (ushort)value);
            WriteIo16(phys + 2, (ushort)(value >> 16));
        }
    }

    // KUSEG, KSEG0 and KSEG1 all reach the same 512 MiB physical space; KSEG2 maps nothing here.
    private static uint ToPhysical(uint address) => address >= 0xC000_0000 ? uint.MaxValue : address & 0x1FFF_FFFF;

    private static bool TryRamOffset(uint address, out uint offset)
    {
        var phys = ToPhysical(address);
        offset = phys & RamMask;
        return phys < RamWindowEnd;
    }

    private static bool IsSpu(uint phys) => phys - SpuBase < PsxSpu.RegisterBlockSize;

    private ushort ReadIo16(uint phys) => IsSpu(phys)
        ? Spu.Read16(phys - SpuBase)
        : (ushort)(ReadIo32(phys & ~3u) >> (int)((phys & 2) * 8));

    private uint ReadIo32(uint phys)
    {
        if (phys == GpuStatAddress)
        {
            return Gpu.ReadGpuStat();
        }

        if (IsSpu(phys))
        {
            return Spu.Read16(phys - SpuBase) | ((uint)Spu.Read16(phys + 2 - SpuBase) << 16);
        }

        // Nothing else is mapped in this stand-in.
        return 0;
    }

    private void WriteIo16(uint phys, ushort value)
    {
        if (IsSpu(phys))
        {
            Spu.Write16(phys - SpuBase, value);
        }
    }

    // ---------- Controller ----------

    public ushort GetControllerButtons(int port) => Joypad.GetButtons(port);

    public void SetControllerState(int port, ushort buttons, byte leftX, byte leftY, byte rightX, byte rightY)
        => Joypad.SetState(port, buttons, leftX, leftY, rightX, rightY);

    /// <summary>The four analog axes of the pad on <paramref name="port"/>: left X, left Y, right X, right Y.</summary>
    internal (byte, byte, byte, byte) GetControllerAxes(int port) => Joypad.GetAxes(port);

    // ---------- Disc ----------

    public void AttachDisc(DiscManifest disc)
    {
        ArgumentNullException.ThrowIfNull(disc);
        Disc = disc;
    }

    // ---------- Compiled modules ----------

    /// <summary>Adds a compiled module to the table that RunSlice and HasCompiledEntry consult.</summary>
    public void RegisterModule(IRecompModule module)
    {
        ArgumentNullException.ThrowIfNull(module);
        _modules.Add(module);
    }

    /// <summary>
    /// True when a registered module has a compiled function at <paramref name="pc"/>: the module's
    /// own lookup when it has one, else its TEXT range.
    /// </summary>
    public bool HasCompiledEntry(uint pc)
    {
        foreach (var module in _modules)
        {
            if (module is IRecompCompiledEntryLookup lookup ? lookup.ContainsCompiledEntry(pc) : HoldsPc(module, pc))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Starts a sub-tick frame: InSubTickRender is on until the sub-tick slice returns.</summary>
    public void BeginSubTickFrame() => InSubTickRender = true;

    /// <summary>
    /// Calls the function at <paramref name="entryPc"/> with its return address set to
    /// <paramref name="stopPc"/>, and keeps dispatching until the pc reaches stopPc. Each pc goes to
    /// the compiled module whose TEXT range holds it; a function that leaves Pc unchanged returns to
    /// the return address it was called with. The slice also stops on unwind, on exit, at a pc no
    /// module runs (counted as an interpreter fallback, since nothing is interpreted here) and, for a
    /// sub-tick slice, at SubTickDeadlineCycle (which unwinds). Events are polled when TotalCycles
    /// reaches NextEventCycle. A sub-tick slice ends the sub-tick frame when it returns.
    /// </summary>
    public void RunSlice(uint entryPc, uint stopPc, bool subTickSlice)
    {
        Pc = entryPc;
        R[31] = stopPc;
        try
        {
            while (Pc != stopPc && !ShouldUnwind && !ExitRequested)
            {
                var pc = Pc;
                var returnPc = R[31];
                if (!TryDispatch(pc))
                {
                    _interpreterFallbackCount++;
                    break;
                }

                _compiledDispatchCount++;
                if (Pc == pc)
                {
                    Pc = returnPc;
                }

                if (TotalCycles >= NextEventCycle)
                {
                    PollEvents();
                }

                if (subTickSlice && SubTickDeadlineCycle != 0 && TotalCycles >= SubTickDeadlineCycle)
                {
                    ShouldUnwind = true;
                }
            }
        }
        finally
        {
            if (subTickSlice)
            {
                InSubTickRender = false;
            }
        }
    }

    public PsxExecutionReadiness EvaluatePureStaticReadiness()
    {
        var hasModules = _modules.Count > 0;
        // This stand-in has no JIT or threaded-IR tier, so those counts are always zero.
        return new PsxExecutionReadiness(
            IsPureStaticReady: hasModules && _interpreterFallbackCount == 0,
            ExecutionTierMode: hasModules ? "aot" : "none",
            CompiledDispatchCount: _compiledDispatchCount,
            JitDispatchCount: 0,
            ThreadedIrDispatchCount: 0,
            InterpreterFallbackCount: _interpreterFallbackCount);
    }

    private bool TryDispatch(uint pc)
    {
        // Overlays (explicit TEXT range) first, in registration order; then the other modules,
        // the highest TEXT start first.
        foreach (var module in _modules)
        {
            if (module is IOverlayRecompModule && HoldsPc(module, pc) && module.TryExecuteFunction(this, pc))
            {
                return true;
            }
        }

        foreach (var module in _modules.Where(m => m is not IOverlayRecompModule).OrderByDescending(m => m.TextStart))
        {
            if (HoldsPc(module, pc) && module.TryExecuteFunction(this, pc))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An overlay holds [TextStart, TextEnd). A module without a TEXT end holds everything from
    /// TextStart to the end of the 2 MiB RAM window it starts in.
    /// </summary>
    private static bool HoldsPc(IRecompModule module, uint pc)
    {
        if (module is IOverlayRecompModule overlay)
        {
            return pc >= overlay.TextStart && pc < overlay.TextEnd;
        }

        var windowEnd = (ulong)(module.TextStart & ~RamMask) + PsxBus.RamSize;
        return pc >= module.TextStart && pc < windowEnd;
    }

    // ---------- Time and run control ----------

    /// <summary>Processes the vertical blanks that TotalCycles has reached and schedules the next poll.</summary>
    public void PollEvents()
    {
        Gpu.ProcessVBlanks(TotalCycles);
        NextEventCycle = Gpu.NextVBlankCycle;
    }

    /// <summary>Jumps TotalCycles to the next vertical blank and processes it; false while unwinding or exiting.</summary>
    public bool TryAdvanceToNextVBlank()
    {
        if (ShouldUnwind || ExitRequested)
        {
            return false;
        }

        TotalCycles = Math.Max(TotalCycles, Gpu.NextVBlankCycle);
        PollEvents();
        return true;
    }

    /// <summary>A guest BREAK: logs the code and unwinds the running slice.</summary>
    public void Break(uint code)
    {
        Logger?.Warn("CPU", $"BREAK 0x{code:X} at pc 0x{Pc:X8}.");
        ShouldUnwind = true;
    }

    public void RequestExit() => ExitRequested = true;
}
