/*
 * Adapts a .NET Stream to the COM IStream interface so native code can read, write, seek and
 * resize it. Each call forwards to the wrapped stream, and wherever the caller passes a non-null
 * out pointer, it writes the count or position back into that unmanaged memory. Transactions,
 * region locking and cloning are not supported and throw, and Close closes the wrapped stream
 * while Dispose leaves it open.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;

public class MangIStream : IStream, IDisposable
{
    /// <summary>
    /// The stream that every IStream call forwards to; only the constructor sets it, and the
    /// constructor rejects null.
    /// </summary>
    System.IO.Stream origStream;
    public MangIStream(System.IO.Stream strm)
    {
        if (strm == null)
            throw new ArgumentNullException("Stream cannot be NULL");

        origStream = strm;
    }

	
	#region IStream Members

	/// <summary>
	/// A null pcbRead means the caller doesn't want the count; otherwise the bytes actually read,
	/// which may be fewer than cb, are written there as a 32-bit value.
	/// </summary>
	public virtual void Read(byte[] pv, int cb, IntPtr pcbRead)
	{
        if (origStream == null)
            throw new ObjectDisposedException("Stream already disposed");

        if (pcbRead == IntPtr.Zero)
            origStream.Read(pv, 0, cb);
        else
            Marshal.WriteInt32(pcbRead, origStream.Read(pv, 0, cb));
	}

	public virtual void Write(byte[] pv, int cb, IntPtr pcbWritten)
	{
        if (origStream == null)
            throw new ObjectDisposedException("Stream already disposed");

        if (pcbWritten == IntPtr.Zero)
            origStream.Write(pv, 0, cb);
        else
        {
            // The written count is the change in Position across the write, so this path needs a
            // stream that exposes Position.
            int p = (int)origStream.Position;
            origStream.Write(pv, 0, cb);
            System.Runtime.InteropServices.Marshal.WriteInt32(pcbWritten, (int)(origStream.Position-p));
        }
	}

	public virtual void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
	{
        if (origStream == null)
            throw new ObjectDisposedException("Stream already disposed");

        // dwOrigin values 0, 1 and 2 map directly onto SeekOrigin Begin, Current and End; the
        // resulting absolute position is written back as a 64-bit value.
        if (plibNewPosition == IntPtr.Zero)
            origStream.Seek(dlibMove, (SeekOrigin)dwOrigin);
        else
            Marshal.WriteInt64(plibNewPosition, origStream.Seek(dlibMove, (SeekOrigin)dwOrigin));
	}

	public virtual void SetSize(long libNewSize)
	{
        if (origStream == null)
            throw new ObjectDisposedException("Stream already disposed");

        // SetLength can truncate or extend the wrapped stream.
        origStream.SetLength(libNewSize);
	}

	public virtual void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
	{
        if (origStream == null)
            throw new ObjectDisposedException("Stream already disposed");
        IntPtr unSafeIntPtr;

        // cb is cut to int and served by a single Read call, so one pass copies at most that many
        // bytes; for example, cb 4096 on a stream with 1000 bytes left reads and forwards 1000.
        int toRead = (int)cb;
        byte [] buffer = new byte[toRead];
        // An unmanaged int receives the target's written count from its Write, and the finally
        // block frees it even if Read or Write throws.
        unSafeIntPtr = Marshal.AllocHGlobal(Marshal.SizeOf(0));
        try
        {
            int read = origStream.Read(buffer, 0, toRead);
            pstm.Write(buffer, read, unSafeIntPtr);
            int written = Marshal.ReadInt32(unSafeIntPtr);

            if (pcbRead != IntPtr.Zero)
            {
                // The target's written count is reported to both pcbRead and pcbWritten, each as a
                // 64-bit value.
                Marshal.WriteInt64(pcbRead, written);
            }
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt64(pcbWritten, written);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(unSafeIntPtr);
        }
	}

	public virtual void Commit(int grfCommitFlags)
	{
        if (origStream == null)
            throw new ObjectDisposedException("Stream already disposed");

		// The commit flags are ignored; the call just flushes the wrapped stream.
		origStream.Flush();
	}

	public virtual void Revert()
	{
		throw new System.NotImplementedException("Method not implemented in .net wrapper");
	}

	public virtual void LockRegion(long libOffset, long cb, int dwLockType)
	{
		throw new System.Runtime.InteropServices.COMException("Method not supported in .net wrapper", unchecked((int)0x80030001));
	}

	public virtual void UnlockRegion(long libOffset, long cb, int dwLockType)
	{
		throw new System.Runtime.InteropServices.COMException("Method not supported in .net wrapper", unchecked((int)0x80030001));
	}

	public virtual void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
	{
		if (origStream == null)
			throw new ObjectDisposedException("Stream already disposed");

		// Only type, size, mode and locks-supported are filled, with the size taken from the
		// stream's current Length; the other fields keep default values, and grfStatFlag is
		// ignored.
		pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
		pstatstg.type = 2;
		pstatstg.cbSize = origStream.Length;
		pstatstg.grfMode = 2;
		pstatstg.grfLocksSupported = 2;
	}

	public virtual void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm)
	{
		throw new System.NotImplementedException("Method not implemented in .net wrapper");
	}

	#endregion

	#region IDisposable Members

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	#endregion

    #region IDisposable Members
    /// <summary>
    /// Close is the only member that closes the wrapped stream.
    /// </summary>
    public virtual void Close()
    {
        if (origStream != null)
            origStream.Close();
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // DisposeManaged has no body, so Dispose leaves origStream open and still set.
        if (disposing)
        {
            DisposeManaged();
        }
    }
    #endregion

    private void DisposeManaged()
    {
    }
}
