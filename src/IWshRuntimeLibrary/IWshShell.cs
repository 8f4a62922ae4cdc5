using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
	/// <summary>
	/// Early-bound view of the Windows Script Host shell. It declares only CreateShortcut, which
	/// returns the shortcut as an IDispatch object. Each _VtblGap method stands for as many native
	/// slots as its last number says, so each declared member calls its own slot.
	/// </summary>
	[ComImport]
	[Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B")]
	[TypeIdentifier]
	public interface IWshShell
	{
		void _VtblGap1_4();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		[DispId(1002)]
		object CreateShortcut([In][MarshalAs(UnmanagedType.BStr)] string PathLink);
	}

	/// <summary>
	/// Shortcut object as returned by CreateShortcut. Property changes are written to the .lnk file
	/// only when Save is called.
	/// </summary>
	[ComImport]
	[Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
	[TypeIdentifier]
	[DefaultMember("FullName")]
	public interface IWshShortcut
	{
		[DispId(0)]
		string FullName
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		void _VtblGap1_2();

		[DispId(1001)]
		string Description
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1001)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1001)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		void _VtblGap2_5();

		[DispId(1005)]
		string TargetPath
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1005)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1005)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		void _VtblGap3_2();

		[DispId(1007)]
		string WorkingDirectory
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1007)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1007)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		void _VtblGap4_1();

		/// <summary>
		/// Writes the .lnk file and replaces its whole content, which includes any bytes that were
		/// patched earlier.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2001)]
		void Save();
	}
}
