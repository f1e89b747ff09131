/*
 * Declares just enough of the IDE automation model for COM interop: DTE2 exposes a Commands
 * collection, which enumerates Command objects, each with a name and its key bindings.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections;

namespace EnvDTE
{
    [ComImport()]
    [Guid("E6B96CAC-B8C7-40AE-B705-5C81878C4A9E")]
    [DefaultMember("Item")]
    [TypeIdentifier()]
    public interface Commands : IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard COM new-enumerator id; the custom marshaler turns the returned
        /// IEnumVARIANT into a .NET IEnumerator, so foreach works.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [ComImport()]
    [Guid("5FE10FB0-91A1-4E55-BAAA-ECCAE5CCEB94")]
    [DefaultMember("Name")]
    [TypeIdentifier()]
    public interface Command
    {
        string Name
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        object Bindings
        {
            // Marshaled as a VARIANT, so callers receive an object and must cast it to an array of
            // strings themselves.
            [DispId(9)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(9)]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
    }
}

 namespace EnvDTE80
{
	[ComImport()]
	[Guid("2EE1E9FA-0AFE-4348-A89F-ED9CB45C99CF")]
	[DefaultMember("Name")]
	[TypeIdentifier()]
	public interface DTE2 : EnvDTE._DTE
	{
		EnvDTE.Commands Commands
		{
			[DispId(210)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}
}
