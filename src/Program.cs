/*
 * Lists the classes inside a COM type library (a DLL or OCX) by loading it without registration
 * and printing each coclass's GUID and name. Main turns the arguments into a file path, an output
 * path and an -all flag, and prints usage if no file is given. Otherwise it loads the library
 * through LoadTypeLibEx and reads each type's name and TYPEATTR. Each listed line goes to the
 * console, or to a file when -o is given. Main returns 1 after a normal listing and 0 after usage
 * or an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CLSExport
{
    class Program
    {
        /// <summary>
        /// Mirrors the REGKIND values taken by LoadTypeLibEx; only RegKind_None is used, which
        /// loads the library without writing registry entries.
        /// </summary>
        private enum RegKind
        {
            RegKind_Default = 0,
            RegKind_Register = 1,
            RegKind_None = 2
        }

        static int Main(string[] args)
        {
            int iRet = 1;
            bool bErr = false;
            bool bAll = false;

            String strOutFile = "";
            String strFile = "";

            if (args.Length == 0)
            {
                bErr = true;
            }
            else
            {
                // The first argument is always taken as the file, even if it is a switch, so "-all
                // x.dll" sets strFile to "-all".
                strFile = args[0];
                for (int iCount = 0; iCount < args.Length; iCount++)
                {
                    if (args[iCount].StartsWith("-") || args[iCount].StartsWith("/"))
                    {
                        String strTmp = args[iCount];
                        // Drops the one leading - or / so that -all and /ALL match alike through
                        // ToUpper.
                        strTmp = strTmp.Remove(0,1);
                        if (strTmp.ToUpper() == "ALL")
                        {
                            bAll = true;
                        }
                        if (strTmp.ToUpper().StartsWith("O:"))
                        {
                            // Keeps the text after "O:", so "-o:out.txt" gives "out.txt"; a later
                            // -o replaces an earlier one.
                            strOutFile = strTmp.Remove(0, 2);
                        }
                    }
                }
            }
            if (strFile == "")
            {
                bErr = true;
            }

            if (bErr == true)
            {
                // The usage path returns 0, the same code as a caught exception.
                iRet = 0;
                Console.WriteLine("CLSExport v1.0");
                Console.WriteLine("Class Exporter v1.0 (c) Alex Sample");
                Console.WriteLine("");
                Console.WriteLine("Usage:");
                Console.WriteLine("CLSExport DllOrOcxToExport {-o:FileToWrite} {-all}");
                Console.WriteLine("");
                Console.WriteLine("Display or Export classes inside the File.");
                Console.WriteLine("    -o:FileToWrite");
                Console.WriteLine("       Specifies the Targetfile, if not used Information is displayed on Screen");
                Console.WriteLine("    -all");
                Console.WriteLine("       Displays all Class Found, of not used only COClasses are used");

            }
            else
            {
                try
                {
                    Object typeLib;
                    // Because PreserveSig is false, a failing HRESULT is thrown as an exception
                    // and lands in the catch below.
                    LoadTypeLibEx(strFile, RegKind.RegKind_None, out typeLib);

                    ITypeLib itypeLib = (ITypeLib)typeLib;

                    StreamWriter oStreamWriter = null;
                    if (strOutFile != "")
                    {
                        oStreamWriter = new StreamWriter(strOutFile);
                    }

                    for (int index = 0; index < itypeLib.GetTypeInfoCount(); index++)
                    {
                        ITypeInfo typeInfo;
                        itypeLib.GetTypeInfo(index, out typeInfo);

                        string name, docString, helpFile;
                        int helpContext;
                        // Member id -1 asks for the documentation of the type itself rather than
                        // of one of its members.
                        typeInfo.GetDocumentation(-1, out name, out docString, out helpContext, out helpFile);

                        System.Runtime.InteropServices.ComTypes.TYPEATTR typeAttr = new System.Runtime.InteropServices.ComTypes.TYPEATTR();
                        IntPtr pTypeAttr;
                        typeInfo.GetTypeAttr(out pTypeAttr);
                        // The TYPEATTR is copied into a managed struct first, because the pointer
                        // belongs to typeInfo and is no longer valid after ReleaseTypeAttr.
                        typeAttr = (System.Runtime.InteropServices.ComTypes.TYPEATTR)Marshal.PtrToStructure(pTypeAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
                        typeInfo.ReleaseTypeAttr(pTypeAttr);
                        if (typeAttr.typekind == System.Runtime.InteropServices.ComTypes.TYPEKIND.TKIND_COCLASS || bAll == true)
                        {
                            // Guid.ToString gives no braces, so they are added here, e.g. "{…}
                            // Name" or, with -all, "{…} Name (TKIND_INTERFACE)".
                            String strOut = "{"+ typeAttr.guid + "} " + name;
                            if (bAll == true)
                            {
                                 strOut = strOut + " (" + typeAttr.typekind.ToString() + ")";
                            }
                            if (oStreamWriter == null)
                            {
                                Console.WriteLine(strOut);
                            }
                            else
                            {
                                oStreamWriter.WriteLine(strOut);
                            }
                        }
                    }

                    if (oStreamWriter != null)
                    {
                        // Closing flushes the buffered lines to the output file.
                        oStreamWriter.Close();
                    }

                }
                catch (Exception ex)
                {
                    // Errors always go to the console, even when -o names an output file.
                    Console.WriteLine("Exeption:");
                    Console.WriteLine("");
                    Console.WriteLine("   " + ex.Message);
                    Console.WriteLine("");
                    Console.WriteLine("   Source: " + ex.Source);
                    Console.WriteLine("   Data: " + ex.Data);
                    iRet = 0;

                }
            }

            return iRet;

        }

        [DllImport("oleaut32.dll", EntryPoint = "LoadTypeLibEx", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void LoadTypeLibEx(String strTypeLibName, RegKind regKind,
            [MarshalAs(UnmanagedType.Interface)] out Object typeLib);
    }
}
