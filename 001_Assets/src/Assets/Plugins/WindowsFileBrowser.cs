using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Wraps the comdlg32 file dialogs, so it only works on Windows.
/// </summary>
public class WindowsFileBrowser
{
    //Defines all the needed Flags for the Dialog window

    //OFN_NOCHANGEDIR 8
    //Restores the current directory to its original value if the user changed the directory while searching for files.
    private const int OFN_NOCHANGEDIR = 0x00000008;

    //OFN_OVERWRITEPROMPT 2
    //Causes the Save As dialog box to generate a message box if the selected file already exists.
    //The user must confirm whether to overwrite the file.
    private const int OFN_OVERWRITEPROMPT = 0x00000002;

    //OFN_PATHMUSTEXIST 2048
    //Specifies that the user can type only valid paths and file names.
    //If this flag is used and the user types an invalid path and file name in the File Name entry field,
    //the dialog box function displays a warning in a message box.
    private const int OFN_PATHMUSTEXIST = 0x00000800;

    //OFN_FILEMUSTEXIST 4
    //Specifies that the user can type only names of existing files in the File Name entry field.
    //If this flag is specified and the user enters an invalid name, the dialog box procedure displays a warning in a message box.
    private const int OFN_FILEMUSTEXIST = 0x00000004;

    /// <summary>
    /// Sequential layout means field order must match the native OPENFILENAME structure;
    /// CharSet.Auto marshals the strings as UTF-16 on Windows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class OpenFileName
    {
        public int structSize = 0;
        public IntPtr dlgOwner = IntPtr.Zero;
        public IntPtr instance = IntPtr.Zero;
        public string filter = null;
        public string customFilter = null;
        public int maxCustFilter = 0;
        public int filterIndex = 0;
        public string file = null;
        public int maxFile = 0;
        public string fileTitle = null;
        public int maxFileTitle = 0;
        public string initialDir = null;
        public string title = null;
        public int flags = 0;
        public short fileOffset = 0;
        public short fileExtension = 0;
        public string defExt = null;
        public IntPtr custData = IntPtr.Zero;
        public IntPtr hook = IntPtr.Zero;
        public string templateName = null;
        public IntPtr reservedPtr = IntPtr.Zero;
        public int reservedInt = 0;
        public int flagsEx = 0;
    }

    /// <summary>
    /// Passing a class with [In, Out] lets values the dialog writes, such as the chosen path, copy
    /// back into ofn.
    /// </summary>
    [DllImport("comdlg32.dll", EntryPoint = "GetSaveFileName", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetSaveFileName([In, Out] OpenFileName ofn);

    [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileName", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetOpenFileName([In, Out] OpenFileName ofn);
    
    /// <summary>
    /// filter is passed through as-is; the dialog expects description and pattern pairs separated
    /// by null characters and ending with two. Returns null on cancel or dialog failure.
    /// </summary>
    public static string SaveFile(string title, string defaultName, string extension, string filter)
    {
        return Win32SaveFile(title, defaultName, extension, filter);
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled or fails.
    /// </summary>
    public static string OpenFile(string title, string extension, string filter)
    {
        return Win32OpenFile(title, extension, filter);
    }
    

    //Creates the Windows Save Dialog and returns the file name given by the user
    static private string Win32SaveFile(string title, string defaultName, string extension, string filter)
    {
        // Captured before the dialog so the finally block can restore it whether the call returns,
        // is cancelled or throws.
        string currentDirectory = Directory.GetCurrentDirectory();
        try
        {
            //creates a new instance of the OpenFileName class
            OpenFileName ofn = new OpenFileName();
            //Sets the size of the OpenFileName class in Bytes
            ofn.structSize = System.Runtime.InteropServices.Marshal.SizeOf(ofn);
            //gets the filter
            ofn.filter = filter;
            //gets an empty char array with 256 chars
            char[] fileChars = new char[256];
            //puts the file title into the char array of ofn
            Array.Copy(defaultName.ToCharArray(), fileChars, Math.Min(defaultName.Length, 255));
            // The buffer is 256 chars and the copy stops at 255, so at least one trailing null
            // always ends the default name; maxFile then caps the chosen path at 256 chars.
            ofn.file = new string(fileChars);
            //sets the max amount of chars for the file title
            ofn.maxFile = ofn.file.Length;
            //sets the initial directory
            ofn.initialDir = currentDirectory;
            //sets the title of the dialog window
            ofn.title = title;
            //sets the default extension
            ofn.defExt = extension;
            //sets the flags
            ofn.flags = OFN_OVERWRITEPROMPT | OFN_NOCHANGEDIR;

            //is used to open a simple windows save file dialog
            if (GetSaveFileName(ofn))
            {
                //returns the given file title
                return ofn.file;
            }
            //if the user clicks cancle this is returned
            return null;
        }
        finally
        {
            //Set current Directory to the saved current directory (fix for a Unity Bug)
            Directory.SetCurrentDirectory(currentDirectory);
        }
        
    }

    //Creates the Windows Open Dialog and returns the file name chosen by the user
    static private string Win32OpenFile(string title, string extension, string filter)
    {
        string currentDirectory = Directory.GetCurrentDirectory();
        try
        {
            //creates a new instance of the OpenFileName class
            OpenFileName ofn = new OpenFileName();
            //Sets the size of the OpenFileName class in Bytes
            ofn.structSize = System.Runtime.InteropServices.Marshal.SizeOf(ofn);
            //gets the filter
            ofn.filter = filter;

            // A blank 256-char buffer: no name is preselected and the returned path must fit in
            // it.
            ofn.file = new string(new char[256]);
            ofn.maxFile = ofn.file.Length;
            ofn.initialDir = currentDirectory;
            ofn.title = title;
            ofn.defExt = extension;
            ofn.flags = OFN_PATHMUSTEXIST | OFN_FILEMUSTEXIST | OFN_NOCHANGEDIR;

            if (GetOpenFileName(ofn))
            {
                return ofn.file;
            }
            return null;
        }
        finally
        {
            Directory.SetCurrentDirectory(currentDirectory);
        }
    }
}
