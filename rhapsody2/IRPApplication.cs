/*
 * COM interface declaration for the application object, embedded as a type-equivalent interop type
 * through TypeIdentifier. Each member is bound to its dispatch id, and strings are marshaled as
 * BSTRs.
 */
namespace rhapsody2 {
    using System;
    using System.Runtime.InteropServices;
    
    [ComImport]
    [Guid("C1E0F4B2-2B50-11E8-9927-463500000031")]
    [TypeIdentifier]
    public interface IRPApplication {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RPProject openProject([In] [MarshalAs(UnmanagedType.BStr)] string filename);

        [DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RPProject activeProject();

        [DispId(8)]
        void generate();

        [DispId(9)]
        void roundtrip();

        [DispId(17)]
        void importClasses();

        /// <summary>
        /// Readable and writable, with both accessors on dispatch id 23.
        /// </summary>
        [DispId(23)]
        string Language {
            [DispId(23)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(23)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(37)]
        void highLightElement([In] [MarshalAs(UnmanagedType.Interface)] RPModelElement val);

        [DispId(54)]
        RPCollection projects {
            [DispId(54)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Central entry used by RhapsodyCommands and RunningObjects. It takes a command name and
        /// an input collection, which callers here sometimes pass as null, and returns a result
        /// collection through out.
        /// </summary>
        [DispId(65)]
        void ExecuteCommand([In] [MarshalAs(UnmanagedType.BStr)] string commandType, [In] [MarshalAs(UnmanagedType.Interface)] RPCollection pCommandInitialization, [MarshalAs(UnmanagedType.Interface)] out RPCollection pCommandResult);

        [DispId(67)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RPExternalIDERegistry getExternalIDERegistry([In] [MarshalAs(UnmanagedType.BStr)] string clientID);

        [DispId(79)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RPModelElement getModelElementFromSource([In] [MarshalAs(UnmanagedType.BStr)] string sourceData, [In] int isSourceDataIsfileName, [In] int lineNumber);

        /// <summary>
        /// Supplies the collections that callers fill with setSize and setString before passing
        /// them to ExecuteCommand.
        /// </summary>
        [DispId(80)]
        [return: MarshalAs(UnmanagedType.Interface)]
        RPCollection createNewCollection();

        [DispId(107)]
        void bringWindowToTop();
    }
}
