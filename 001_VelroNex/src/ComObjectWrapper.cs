/*
 * Wraps a raw COM interface pointer in its own runtime callable wrapper and releases that wrapper
 * on Dispose; a null pointer leaves the wrapper empty.
 */
using System;
using System.Runtime.InteropServices;

internal class ComObjectWrapper : IDisposable
{
	private object obj_rcw;
	public unsafe ComObjectWrapper(void* p)
	{
		obj_rcw = null;
		if (p != null)
		{
			IntPtr v = new IntPtr(p);
			// GetUniqueObjectForIUnknown returns a wrapper that no other caller shares, so the
			// ReleaseComObject call in Release affects only this instance.
			obj_rcw = System.Runtime.InteropServices.Marshal.GetUniqueObjectForIUnknown(v);
		}
	}
	private void Release()
	{
		if (obj_rcw != null)
		{
			System.Runtime.InteropServices.Marshal.ReleaseComObject(obj_rcw);
			// Nulling the field turns any later Dispose into a no-op.
			obj_rcw = null;
		}
	}
	private void destroy()
	{
		System.Runtime.InteropServices.Marshal.ReleaseComObject(obj_rcw);
		obj_rcw = null;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	private bool valid()
	{
		return obj_rcw != null;
	}
	private unsafe void assign(void* p)
	{
		if (p != null)
		{
			IntPtr v = new IntPtr(p);
			obj_rcw = System.Runtime.InteropServices.Marshal.GetUniqueObjectForIUnknown(v);
		}
	}
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			Release();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
