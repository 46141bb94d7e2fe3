/*
 * Keeps guest RAM stable across the extra sub-frames rendered between two game frames, while
 * blending camera state into them. At sub-frame zero, EnsureSubTickBaseline snapshots RAM and the
 * seven camera words. Later sub-frames restore that snapshot, and ApplyInterpolatedCamera writes
 * camera and entity values blended between the previous and current frame. During a sub-tick
 * render, RAM writes reported by the bus are checked. Writes near the stack are allowed and logged
 * in a dirty mask of 4 KiB pages; any other write is counted, reverted from the snapshot and makes
 * the CPU unwind.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using reStation.Contracts;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Hooks;

internal sealed class Slus01115SubTickRamGuard : IDisposable
{
    /// <summary>
    /// The code reads this at physical offset 0x61DE8, which is this address with the top bits
    /// masked off, as seven little-endian Int32 values.
    /// </summary>
    public const uint CameraIsoStateAddr = 0x8006_1DE8;

    /// <summary>
    /// Camera values from the last committed frame; interpolation blends from these toward
    /// _currCamera.
    /// </summary>
    private readonly int[] _prevCamera = new int[CameraInterpInt32Count];
    private readonly int[] _currCamera = new int[CameraInterpInt32Count];
    private readonly Slus01115EntityInterpBuffer _entities = new();
    /// <summary>
    /// Filled by SaveCpuRegisters so that a sub-frame render can be rolled back with
    /// RestoreCpuRegisters.
    /// </summary>
    private readonly uint[] _savedGpr = new uint[32];
    /// <summary>
    /// One bit per 4 KiB page: 8 words of 64 bits cover 512 pages, which is exactly the 2 MiB below
    /// PsxRamLimit.
    /// </summary>
    private readonly ulong[] _dirtyPageMask = new ulong[DirtyMaskWords];
    private const int CameraInterpInt32Count = 7;
    private const uint PsxRamMask = 0x001F_FFFFU;
    private const uint PsxRamLimit = 0x0020_0000U;
    private const int DirtyPageShift = 12;
    private const int DirtyPageSize = 1 << DirtyPageShift;
    private const int DirtyMaskWords = 8;
    /// <summary>
    /// A stack pointer whose physical part is below this floor never qualifies for the transient
    /// stack-write exemption.
    /// </summary>
    private const uint StackGuardFloorPhys = 0x001E_0000U;
    /// <summary>
    /// The largest change in any of the first six camera words that still counts as motion;
    /// anything larger is treated as a teleport and turns blending off.
    /// </summary>
    private const int MaxCameraTeleportDelta = 0x10000;
    private PsxCpu? _attachedCpu;
    private byte[]? _ramSnapshot;
    private bool _hasBaselineSnapshot;
    private bool _hasPrevCamera;
    /// <summary>
    /// Set while this class writes RAM itself, so HandleBusRamWrite ignores those writes.
    /// </summary>
    private bool _suppressRamGuard;
    private bool _hasDirtyPages;
    private uint _savedHi;
    private uint _savedLo;
    private uint _savedPc;
    private uint _savedCop0Sr;

    public long WriteViolationCount { get; private set; }
    public uint LastViolationGuestAddress { get; private set; }

    public void AttachCpu(IReStationCpu cpu)
    {
        // Only a PsxCpu exposes the bus the hook needs. Attaching the same CPU again does nothing,
        // so the handler is never subscribed twice.
        if (cpu is not PsxCpu psx || ReferenceEquals(_attachedCpu, psx))
            return;

        DetachCpu();
        _attachedCpu = psx;
        psx.Bus.OnRamWriteRange += HandleBusRamWrite;
    }

    public void DetachCpu()
    {
        if (_attachedCpu is null)
            return;

        _attachedCpu.Bus.OnRamWriteRange -= HandleBusRamWrite;
        _attachedCpu = null;
    }

    public void Dispose()
    {
        DetachCpu();
    }

    /// <summary>
    /// Clears history, baseline and violation stats but keeps the snapshot buffer and the CPU
    /// attachment, so the next EnsureSubTickBaseline recaptures everything.
    /// </summary>
    public void Reset()
    {
        _hasPrevCamera = false;
        _entities.Reset();
        _hasBaselineSnapshot = false;
        _suppressRamGuard = false;
        _hasDirtyPages = false;
        Array.Clear(_dirtyPageMask);
        WriteViolationCount = 0;
        LastViolationGuestAddress = 0;
    }

    /// <summary>
    /// Drops only camera and entity history; the next prepare or baseline call seeds previous from
    /// current.
    /// </summary>
    public void ResetCameraHistory()
    {
        _hasPrevCamera = false;
        _entities.Reset();
    }

    /// <returns>
    /// <see langword="true"/> when sub-tick camera interpolation should run this frame;
    /// <see langword="false"/> on the first frame, after a reset, or when the camera jumped.
    /// </returns>
    public bool PrepareFrameCameraHistory(Span<byte> ram)
    {
        ReadCameraIsoState(ram, _currCamera);
        _entities.CaptureCurrentFrame(ram);

        // With no history, or after a teleport, previous is set equal to current, so the next
        // frame blends from here rather than across the jump.
        if (!_hasPrevCamera || IsCameraJump(_prevCamera, _currCamera))
        {
            Array.Copy(_currCamera, _prevCamera, CameraInterpInt32Count);
            _entities.CommitCurrentAsPrevious();
            _hasPrevCamera = true;
            return false;
        }

        return true;
    }

    public void CommitCurrentCameraAsPrevious()
    {
        Array.Copy(_currCamera, _prevCamera, CameraInterpInt32Count);
        _entities.CommitCurrentAsPrevious();
    }

    public void CaptureBaseline(IReStationCpuEx cpuEx)
    {
        // The buffer is reused while the RAM size stays the same. Dirty marks refer to the old
        // baseline, so they are cleared.
        if (_ramSnapshot is null || _ramSnapshot.Length != cpuEx.Ram.Length)
            _ramSnapshot = new byte[cpuEx.Ram.Length];
        cpuEx.Ram.CopyTo(_ramSnapshot);
        _hasBaselineSnapshot = true;
        if (_hasDirtyPages)
        {
            Array.Clear(_dirtyPageMask);
            _hasDirtyPages = false;
        }
    }

    public void EnsureSubTickBaseline(IReStationCpuEx cpu, uint subFrameIndex)
    {
        AttachCpu(cpu);
        // Sub-frame 0, or any call made before a baseline exists, samples camera and entities and
        // takes a fresh snapshot. Every later sub-frame first rolls RAM back to that snapshot, so
        // each one starts from the same state.
        if (subFrameIndex == 0 || !_hasBaselineSnapshot)
        {
            ReadCameraIsoState(cpu.Ram, _currCamera);
            _entities.CaptureCurrentFrame(cpu.Ram);
            if (!_hasPrevCamera)
            {
                Array.Copy(_currCamera, _prevCamera, CameraInterpInt32Count);
                _entities.CommitCurrentAsPrevious();
                _hasPrevCamera = true;
            }
            CaptureBaseline(cpu);
        }
        else
        {
            RestoreBaseline(cpu);
        }
    }

    public void ApplyInterpolatedCamera(IReStationCpuEx cpu, uint subFrameIndex, uint totalSubFrames)
    {
        // alpha runs from 1/total up to 1: with totalSubFrames 4, index 0 gives 0.25 and index 3
        // gives 1.0. A total of 0 is treated as 1.
        var denom = Math.Max(1u, totalSubFrames);
        var alpha = Math.Clamp((double)(subFrameIndex + 1u) / denom, 0.0, 1.0);

        // These writes belong to the hook, so the bus handler must not count them as violations;
        // the finally block clears the flag even if a write throws.
        _suppressRamGuard = true;
        try
        {
            var ram = cpu.Ram;
            const int cameraIsoStateOffset = 0x00061DE8;
            // Skipped when RAM is too short, when no camera word changed, or on a teleport.
            if (cameraIsoStateOffset + (CameraInterpInt32Count * 4) <= ram.Length
                && !IsCameraSameOrJump(_prevCamera, _currCamera))
            {
                for (var i = 0; i < CameraInterpInt32Count; i++)
                {
                    // Example: prev 100, curr 200, alpha 0.25 gives 100 + 25 = 125. Rounding away
                    // from zero treats positive and negative deltas alike.
                    var value = _prevCamera[i]
                                + (int)Math.Round((_currCamera[i] - _prevCamera[i]) * alpha, MidpointRounding.AwayFromZero);
                    BinaryPrimitives.WriteInt32LittleEndian(ram.Slice(cameraIsoStateOffset + (i * 4), 4), value);
                }

                // Marking these pages lets RestoreBaseline undo the blended values before the next
                // sub-frame.
                MarkDirtyRange(cameraIsoStateOffset, CameraInterpInt32Count * 4);
            }

            // The entity buffer gets the mask and the flag by ref, so its writes can be marked for
            // rollback too.
            _entities.ApplyInterpolatedEntities(ram, alpha, _dirtyPageMask, ref _hasDirtyPages);
        }
        finally
        {
            _suppressRamGuard = false;
        }
    }

    public void RestoreBaseline(IReStationCpuEx cpuEx)
    {
        // With no snapshot, or one of a different RAM size, there is nothing to restore.
        if (!_hasBaselineSnapshot || _ramSnapshot is null || _ramSnapshot.Length != cpuEx.Ram.Length)
            return;

        // Without an attached CPU, bus writes are not tracked, so the whole snapshot is copied
        // back.
        if (_attachedCpu is null)
        {
            _suppressRamGuard = true;
            try
            {
                _ramSnapshot.CopyTo(cpuEx.Ram);
            }
            finally
            {
                _suppressRamGuard = false;
                if (_hasDirtyPages)
                {
                    Array.Clear(_dirtyPageMask);
                    _hasDirtyPages = false;
                }
            }

            return;
        }

        // With a CPU attached, only pages marked dirty are copied back, because violating writes
        // were already reverted inside HandleBusRamWrite.
        if (!_hasDirtyPages)
            return;

        _suppressRamGuard = true;
        try
        {
            var ram = cpuEx.Ram;
            var snapshot = _ramSnapshot.AsSpan();
            for (var wordIndex = 0; wordIndex < _dirtyPageMask.Length; wordIndex++)
            {
                var mask = _dirtyPageMask[wordIndex];
                if (mask == 0)
                    continue;
                _dirtyPageMask[wordIndex] = 0;
                // Each word covers 64 pages. Example: word 1, bit 33 is page 97, which starts at
                // 97 << 12 = 0x61000.
                var pageBase = wordIndex << 6;
                while (mask != 0)
                {
                    var bit = BitOperations.TrailingZeroCount(mask);
                    // Clears the lowest set bit, so each dirty page is visited once.
                    mask &= mask - 1;
                    var physStart = (pageBase + bit) << DirtyPageShift;
                    // Keeps the copy from running past the end of RAM on the last page.
                    var copyLen = Math.Min(DirtyPageSize, ram.Length - physStart);
                    if (copyLen > 0)
                        snapshot.Slice(physStart, copyLen).CopyTo(ram.Slice(physStart, copyLen));
                }
            }

            _hasDirtyPages = false;
        }
        finally
        {
            _suppressRamGuard = false;
        }
    }

    public void SaveCpuRegisters(IReStationCpuEx cpuEx)
    {
        for (var i = 0; i < 32; i++)
            _savedGpr[i] = cpuEx.R[i];
        _savedHi = cpuEx.Hi;
        _savedLo = cpuEx.Lo;
        _savedPc = cpuEx.Pc;
        _savedCop0Sr = cpuEx.Cop0Sr;
    }

    public void RestoreCpuRegisters(IReStationCpuEx cpuEx)
    {
        // Starts at 1 because MIPS register 0 always reads zero.
        for (var i = 1; i < 32; i++)
            cpuEx.R[i] = _savedGpr[i];
        cpuEx.Hi = _savedHi;
        cpuEx.Lo = _savedLo;
        cpuEx.Pc = _savedPc;
        cpuEx.Cop0Sr = _savedCop0Sr;
    }

    private void HandleBusRamWrite(uint physAddr, uint length)
    {
        // Writes are policed only during a sub-tick render, and never while this class is writing
        // RAM itself.
        if (_attachedCpu is null || !_attachedCpu.InSubTickRender || _suppressRamGuard || length == 0)
            return;

        // Transient stack allocations/frames inside a render hook op should not halt the
        // whole sub-interpolated draw. Let them succeed, then replay the RAM dirty log
        // around each logical flip to restore the frame-boundary baseline.
        if (IsTransientCallStackWrite(_attachedCpu.R[29], physAddr, length))
        {
            MarkDirtyRange(physAddr, length);
            return;
        }

        // The address is reported with bit 31 set, the KSEG0 form of the physical address, and
        // ShouldUnwind asks the CPU to abandon the render.
        WriteViolationCount++;
        LastViolationGuestAddress = 0x8000_0000U | physAddr;
        _attachedCpu.ShouldUnwind = true;

        // Restore the violating bytes so the invariant guard is advisory rather than
        // permanently corrupting the guest frame-boundary snapshot.
        if (_hasBaselineSnapshot && _ramSnapshot is not null && physAddr + length <= (uint)_ramSnapshot.Length)
            _ramSnapshot.AsSpan((int)physAddr, (int)length).CopyTo(_attachedCpu.Bus.Ram.AsSpan((int)physAddr, (int)length));
    }

    private void MarkDirtyRange(uint physAddr, uint length)
    {
        // Ranges that start at or past 2 MiB are ignored; ranges that run past it are clipped to
        // the last RAM byte.
        if (length == 0 || physAddr >= PsxRamLimit)
            return;

        // Example: the 28-byte camera block at 0x61DE8 ends at 0x61E03, so only page 0x61 is
        // marked, as word 1, bit 33.
        var last = Math.Min(PsxRamMask, physAddr + length - 1);
        var firstPage = (int)(physAddr >>> DirtyPageShift);
        var lastPage = (int)(last >>> DirtyPageShift);
        for (var page = firstPage; page <= lastPage; page++)
            _dirtyPageMask[page >> 6] |= 1UL << (page & 63);
        _hasDirtyPages = true;
    }

    private static bool IsTransientCallStackWrite(uint spRegister, uint physAddr, uint length)
    {
        // Only a stack pointer with bit 31 set, whose physical part lies between
        // StackGuardFloorPhys and 2 MiB, enables the exemption.
        var sp = spRegister & PsxRamMask;
        if (spRegister < 0x8000_0000U || sp < StackGuardFloorPhys || sp >= PsxRamLimit)
            return false;

        var end = physAddr + length;
        // The write must lie wholly inside a window from 16 KiB below sp to 1 KiB above it, capped
        // at 2 MiB. Example: sp 0x1FF000 accepts 0x1FB000 up to 0x1FF400.
        var lowWater = sp >= 0x0000_4000U ? sp - 0x0000_4000U : StackGuardFloorPhys;
        var highWater = Math.Min(PsxRamLimit, sp + 0x400U);
        return physAddr >= lowWater && end <= highWater;
    }

    private static void ReadCameraIsoState(Span<byte> ram, int[] dest)
    {
        const int cameraIsoStateOffset = 0x00061DE8;
        // If RAM is too short, dest keeps its previous contents.
        if (cameraIsoStateOffset + (CameraInterpInt32Count * 4) > ram.Length)
            return;

        for (var i = 0; i < CameraInterpInt32Count; i++)
            dest[i] = BinaryPrimitives.ReadInt32LittleEndian(ram.Slice(cameraIsoStateOffset + (i * 4), 4));
    }

    private static bool IsCameraJump(int[] prev, int[] curr)
    {
        // Only the first six words are tested for teleports; the seventh may change by any amount.
        for (var i = 0; i < 6; i++)
        {
            if (Math.Abs((long)curr[i] - prev[i]) > MaxCameraTeleportDelta)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true when all seven words are equal, or when any of the first six moved more than
    /// MaxCameraTeleportDelta; in either case ApplyInterpolatedCamera skips the camera write.
    /// </summary>
    private static bool IsCameraSameOrJump(int[] prev, int[] curr)
    {
        var allSame = true;
        for (var i = 0; i < CameraInterpInt32Count; i++)
        {
            var delta = (long)curr[i] - prev[i];
            if (delta != 0)
            {
                allSame = false;
                if (i < 6 && Math.Abs(delta) > MaxCameraTeleportDelta)
                    return true;
            }
        }

        return allSame;
    }
}
