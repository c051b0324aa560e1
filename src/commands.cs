/*
 * Key-in commands that report configuration variables and publish PW document data as workspace
 * variables. PWCommand maps the active design file's path to a project and document number through
 * mcmMain_GetDocumentIdByFilePath and, when both are positive, UpdatePWEnvVars writes PWVAR_*
 * variables from the selected document's and project's properties. Report walks every
 * configuration variable by index through the native mdlSystem_getCfgVarByIndex and fills the
 * table built by CreateDataSet with name, raw and expanded value, level and lock flag. When a
 * datasource is active, it also lists pw: paths in the expanded value that GetFolderNo cannot
 * resolve. The table, sorted by name, is written to an XML spreadsheet at a path the user picks.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using System.Windows.Forms;
using System.Data;

using Bentley.MicroStation;
using Bentley.MicroStation.WinForms;
using Bentley.MicroStation.InteropServices;

using M = Bentley.Interop.MicroStationDGN;
using BMI = Bentley.MicroStation.InteropServices;





namespace ReportOnConfigVars
{
    public class KeyinCommands
    
    {
        /// <summary>
        /// Native lookup that sets docGuids to a pointer to the GUIDs matching sFileName and
        /// iNumGuids to their count; its return value is not read by the caller.
        /// </summary>
        [DllImport("dmscli.dll",  CharSet = CharSet.Ansi)]
        public static extern int aaApi_GetGuidsFromFileName(ref System.IntPtr docGuids, ref Int32 iNumGuids, String sFileName, Int32 iValidateWithChkl);


        // Function:	mdlSystem_getCfgVarByIndex
        // Purpose:		Retrieves configuration variable information
        // Parameters:	sbVariableName	configuration variable name
        //				sbValue			configuration variable value
        //				iLevel			configuration variable level
        //				bLocked			TRUE if the configuration variable is locked, FALSE if not
        //				index			index of the configuration variable to be retrieved
        // Returns:		SUCCESS			EOF		FAILURE
        [DllImport("stdmdlbltin.dll",  CharSet = CharSet.Ansi)]
        public static extern Int32 mdlSystem_getCfgVarByIndex(ref System.IntPtr sbVariableName, ref System.IntPtr sbValue, ref Int32 iLevel, ref bool bLocked, Int32 index);


        

        /// <summary>
        /// Selects the document first, because every aaApi_GetDocumentStringProperty call below
        /// reads entry 0 of the current selection. If the select call returns anything other than
        /// 1, no variable is written. Each value is added with false as the last argument.
        /// </summary>
        public static void UpdatePWEnvVars(int lProjectNo, int lDocumentNo)
        {
            System.Text.StringBuilder sbTemp;
            string sTempFilePath;

            if (1 == PWWrapper.aaApi_SelectDocument(lProjectNo, lDocumentNo))
            {
                // Set environment variables for document properties.
                M.Application app = BMI.Utilities.ComApp;

                app.ActiveWorkspace.AddConfigurationVariable("PWVAR_VAULTID", String.Format("{0}", lProjectNo), false);
                app.ActiveWorkspace.AddConfigurationVariable("PWVAR_DOCID", String.Format("{0}", lDocumentNo), false);
                app.ActiveWorkspace.AddConfigurationVariable("PWVAR_DOCNAME", PWWrapper.aaApi_GetDocumentStringProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_NAME, 0), false);
                app.ActiveWorkspace.AddConfigurationVariable("PWVAR_FILENAME", PWWrapper.aaApi_GetDocumentStringProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_FILENAME, 0), false);
                app.ActiveWorkspace.AddConfigurationVariable("PWVAR_DOCDESC", PWWrapper.aaApi_GetDocumentStringProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_DESCRIPTION, 0), false);
                app.ActiveWorkspace.AddConfigurationVariable("PWVAR_DOCVERSION", PWWrapper.aaApi_GetDocumentStringProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_VERSIONDESCR, 0), false);
                app.ActiveWorkspace.AddConfigurationVariable("PWVAR_DOCCREATETIME", PWWrapper.aaApi_GetDocumentStringProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_CREATETIMEDATE, 0), false);
                app.ActiveWorkspace.AddConfigurationVariable("PWVAR_DOCUPDATETIME", PWWrapper.aaApi_GetDocumentStringProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_UPDATETIMEDATE, 0), false);
                app.ActiveWorkspace.AddConfigurationVariable("PWVAR_DOCFILEUPDATETIME", PWWrapper.aaApi_GetDocumentStringProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_FILEUPDATETIME, 0), false);
                app.ActiveWorkspace.AddConfigurationVariable("PWVAR_DOCLASTRTLOCKTIME", PWWrapper.aaApi_GetDocumentStringProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_LASTCHECKOUT, 0), false);

                // One 1024-character buffer serves both path lookups, so the second call
                // overwrites the first; the false and true arguments give the name form and the
                // description form, which feed PWVAR_VAULTPATHNAME and PWVAR_VAULTPATHDESC
                // respectively.
                sbTemp = new System.Text.StringBuilder(1024);
                if (PWWrapper.aaApi_GetProjectNamePath(lProjectNo, false, '\\', sbTemp, 1024))
                {                     
                    // Still reads the document selection, because aaApi_SelectProject runs only
                    // afterwards. Example: path "A\B" and file "x.dgn" give PWVAR_FULLFILEPATHNAME
                    // "A\B\x.dgn".
                    sTempFilePath = PWWrapper.aaApi_GetDocumentStringProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_FILENAME, 0);

                    app.ActiveWorkspace.AddConfigurationVariable("PWVAR_VAULTPATHNAME", sbTemp.ToString(), false);
                    app.ActiveWorkspace.AddConfigurationVariable("PWVAR_FULLFILEPATHNAME", String.Format("{0}\\{1}", sbTemp.ToString(), sTempFilePath), false);
                }
                if (PWWrapper.aaApi_GetProjectNamePath(lProjectNo, true, '\\', sbTemp, 1024))
                {
                    app.ActiveWorkspace.AddConfigurationVariable("PWVAR_VAULTPATHDESC", sbTemp.ToString(), false);
                }
                // Comes after every document read; the two project properties below read entry 0
                // of this selection.
                if (1 == PWWrapper.aaApi_SelectProject(lProjectNo))
                {
                    app.ActiveWorkspace.AddConfigurationVariable("PWVAR_VAULTNAME", PWWrapper.aaApi_GetProjectStringProperty(PWWrapper.ProjectProperty.DMSCLI_PROJECT_PROP_NAME, 0), false);
                    app.ActiveWorkspace.AddConfigurationVariable("PWVAR_VAULTDESC", PWWrapper.aaApi_GetProjectStringProperty(PWWrapper.ProjectProperty.DMSCLI_PROJECT_PROP_PROJDESC, 0), false);
                }
            }
        }


        /// <summary>
        /// Returns true only when exactly one GUID matches the file and selecting by it returns 1;
        /// only then are the ref outputs overwritten with the selected document's project and
        /// document numbers. Otherwise they keep the caller's values, and any exception is written
        /// to debug output and yields false.
        /// </summary>
        public static bool mcmMain_GetDocumentIdByFilePath(System.String sFileName, Int32 iValidateWithChkl, ref Int32 iProjectNo, ref Int32 iDocumentNo)
        {
            bool bRetVal = false;
            Int32 iNumGuids = 0;

            try
            {
                System.IntPtr docGuids = System.IntPtr.Zero;
                aaApi_GetGuidsFromFileName(ref docGuids, ref iNumGuids, sFileName, iValidateWithChkl);
                if (iNumGuids == 1)
                {                   
                    // Only the first GUID is read; the count check above ensures there is exactly
                    // one.
                    System.Guid tempGuid = (System.Guid)Marshal.PtrToStructure(docGuids,typeof(System.Guid));
                    if (1 == PWWrapper.aaApi_GUIDSelectDocument(ref tempGuid))
                    {                        
                        bRetVal = true;
                        iProjectNo = PWWrapper.aaApi_GetDocumentNumericProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_PROJECTNO, 0);
                        iDocumentNo = PWWrapper.aaApi_GetDocumentNumericProperty(PWWrapper.DocumentProperty.DMSCLI_DOC_PROP_NO, 0);
                    }
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
                System.Diagnostics.Debug.WriteLine(e.StackTrace);
            }

            return bRetVal;
        }


        /// <summary>
        /// The numbers start at 0, so a failed lookup, which leaves them untouched, fails the
        /// positive check below and skips the update; the lookup's bool result itself is not used.
        /// </summary>
        public static void PWCommand(string unparsed)
        {
            Bentley.Interop.MicroStationDGN.Application app = Bentley.MicroStation.InteropServices.Utilities.ComApp;

            Int32 projectNo = 0;
            Int32 docNo = 0;

            PWWrapper.aaApi_Initialize(0);
            mcmMain_GetDocumentIdByFilePath(app.ActiveDesignFile.FullName, 0, ref projectNo, ref docNo);

            System.Diagnostics.Debug.WriteLine(String.Format("Project: {0}, Document: {1}", projectNo, docNo));

            if ((projectNo > 0) && (docNo > 0))
                UpdatePWEnvVars(projectNo, docNo);

        }

        /// <summary>
        /// Key-in that breaks into an attached debugger; the argument is ignored.
        /// </summary>
        public static void EnterDebug(string unparsed)
        {
            System.Diagnostics.Debugger.Break();
        }

        /// <summary>
        /// Splits on semicolons and commas and keeps each distinct piece once, as both key and
        /// value. Example: "pw:\a;c:\b;pw:\a" yields two entries. An empty piece, as in "a;;b", is
        /// kept once as an empty key. Keys are compared case-sensitively, and enumeration order is
        /// not the input order.
        /// </summary>
        private static System.Collections.Hashtable BuildHashTableFromString(String sList)
        {
            System.Collections.Hashtable h = new System.Collections.Hashtable();

            String[] values = sList.Split(";,".ToCharArray());
            for (int counter = 0; counter < values.Length; counter++)
            {
                if (!h.Contains(values[counter]))
                    h.Add(values[counter], values[counter]);
            }

            return h;
        }


        /// <summary>
        /// Returns a number of at least 1 when the pw: path names a folder, or names a document
        /// that a name search finds in its parent folder; otherwise a value below 1. Only paths
        /// starting with "pw:" in any case and containing a "\documents\" or "/documents/" segment
        /// are examined.
        /// </summary>
        public static int GetFolderNo(String sFolderPath)
        {
            if (sFolderPath.ToLower().StartsWith("pw:"))
            {
                int index = sFolderPath.ToLower().IndexOf("\\documents\\");
                if (index == -1) index = sFolderPath.ToLower().IndexOf("/documents/");
                if (index > -1)
                {
                    // "/documents" has the same length as "\documents", so either separator works
                    // and the kept text starts with the separator after the segment. Example:
                    // "pw:\\s\Documents\A\b.dgn" gives "\A\b.dgn".
                    String sPath = sFolderPath.Substring(index + "/documents".Length);

                    // First check here to see if this is not a document (in which case check directory name)
                    int iFolderNo = PWWrapper.ProjectNoFromPath(sPath);
                    if (iFolderNo < 1)
                    {
                        // When the whole path is not a folder, the last component is taken as a
                        // document name and its parent as the folder.
                        iFolderNo = PWWrapper.ProjectNoFromPath(System.IO.Path.GetDirectoryName(sPath));
                        if (iFolderNo > 0)
                        {
                            String sFileName = System.IO.Path.GetFileName(sPath);
                            // The result is used as a count of matching documents; below 1 the
                            // path counts as unresolved and 0 is returned.
                            int iDocNum = PWWrapper.aaApi_SelectDocumentsByNameProp(iFolderNo, sFileName, null, null, null);
                            if (iDocNum < 1)
                                iFolderNo = 0;
                        }
                    }

                    return iFolderNo;
                }
            }

            return 0;
        }


        /// <summary>
        /// Report addresses the single table as Tables[0] and by these column names, so any rename
        /// must be made in both places. Locked is Boolean and the rest are strings; InvalidPWPaths
        /// stays DBNull on rows where it is not set.
        /// </summary>
        private static DataSet CreateDataSet()
        {
            System.Data.DataSet ds = new DataSet();

            ds.Tables.Add(new DataTable("ConfigurationVariables"));
            DataColumn oCol;

            oCol = new System.Data.DataColumn();
            oCol.DataType = System.Type.GetType("System.String");
            oCol.ColumnName = "Name";
            ds.Tables[0].Columns.Add(oCol);

            oCol = new System.Data.DataColumn();
            oCol.DataType = System.Type.GetType("System.String");
            oCol.ColumnName = "Value";
            ds.Tables[0].Columns.Add(oCol);

            oCol = new System.Data.DataColumn();
            oCol.DataType = System.Type.GetType("System.String");
            oCol.ColumnName = "ExpandedValue";
            ds.Tables[0].Columns.Add(oCol);

            oCol = new System.Data.DataColumn();
            oCol.DataType = System.Type.GetType("System.String");
            oCol.ColumnName = "Level";
            ds.Tables[0].Columns.Add(oCol);

            oCol = new System.Data.DataColumn();
            oCol.DataType = System.Type.GetType("System.Boolean");
            oCol.ColumnName = "Locked";
            ds.Tables[0].Columns.Add(oCol);

            oCol = new System.Data.DataColumn();
            oCol.DataType = System.Type.GetType("System.String");
            oCol.ColumnName = "InvalidPWPaths";
            ds.Tables[0].Columns.Add(oCol);

            return ds;
        }

        public static void Report(string unparsed)
        {           
            int index = 0;
            bool bIsLocked = false;
            int level = 0;

            System.IntPtr name = System.IntPtr.Zero;
            System.IntPtr value = System.IntPtr.Zero;


            M.Application app = Bentley.MicroStation.InteropServices.Utilities.ComApp;
            System.Text.StringBuilder sbInstance = new StringBuilder(1024);

            bool bPWIsActive = false;
            // Whether any datasource is active decides if pw: paths are checked at all; without
            // one, InvalidPWPaths is never set.
            if (PWWrapper.aaApi_GetActiveDatasourceName(sbInstance, sbInstance.Capacity))
            {                
                bPWIsActive = true;
            }

            System.Data.DataSet dsResults = CreateDataSet();           
            // The index starts at 0 and rises by one per row, so variables are visited in the
            // native enumeration order until the first nonzero return.
            while (0 == mdlSystem_getCfgVarByIndex(ref name, ref value, ref level, ref bIsLocked, index))
            {
                String sName = Marshal.PtrToStringAnsi(name);
                String sValue = Marshal.PtrToStringAnsi(value);

                System.Diagnostics.Debug.WriteLine(String.Format("{4}: {0}: {1}, {2}, {3}", sName, sValue, level, bIsLocked.ToString(), index));
                String sExpValue = app.ActiveWorkspace.ConfigurationVariableValue(sName, true);
                System.Diagnostics.Debug.WriteLine(String.Format("Expanded: {0}", sExpValue));


                DataRow row = dsResults.Tables[0].NewRow();
                row["Name"] = sName;
                row["Value"] = sValue;
                row["ExpandedValue"] = sExpValue;
                // Levels outside the enum stay "none". Example: level 3 gives "Project" and level
                // -2 gives "Predefined".
                String sLevel = "none";
                switch (level)
                {
                    case (int)ConfigurationVariableLevels.CFGVAR_LEVEL_APPL: sLevel = "Application"; break;
                    case (int)ConfigurationVariableLevels.CFGVAR_LEVEL_PREDEFINED: sLevel = "Predefined"; break;
                    case (int)ConfigurationVariableLevels.CFGVAR_LEVEL_PROJECT: sLevel = "Project"; break;
                    case (int)ConfigurationVariableLevels.CFGVAR_LEVEL_SITE: sLevel = "Site"; break;
                    case (int)ConfigurationVariableLevels.CFGVAR_LEVEL_SYSENV: sLevel = "System Environment"; break;
                    case (int)ConfigurationVariableLevels.CFGVAR_LEVEL_SYSTEM: sLevel = "System"; break;
                    case (int)ConfigurationVariableLevels.CFGVAR_LEVEL_USER: sLevel = "User"; break;
                }
                row["Level"] = sLevel;
                row["Locked"] = bIsLocked;

                // The whole-value test is case-sensitive while the per-entry test below ignores
                // case, so an entry such as "PW:x" is checked only if the value also contains a
                // lowercase "pw:".
                if (sExpValue.Contains("pw:") && bPWIsActive)
                {
                    System.Collections.Hashtable l = BuildHashTableFromString(sExpValue);
                    System.Text.StringBuilder sbInvalidPaths = new StringBuilder();
                    foreach (System.Collections.DictionaryEntry d in l)
                    {
                        if (d.Key.ToString().ToLower().StartsWith("pw:"))
                        {
                            if (GetFolderNo(d.Key.ToString()) < 1)
                            {
                                // Unresolved paths are joined with ";", as in "pw:\a;pw:\b".
                                if (sbInvalidPaths.Length > 0) sbInvalidPaths.Append(";");
                                sbInvalidPaths.Append(d.Key.ToString());
                            }
                        }
                    }
                    row["InvalidPWPaths"] = sbInvalidPaths.ToString();
                }

                dsResults.Tables[0].Rows.Add(row);
                index++;
            }



            // The save dialog appears only if at least one variable was enumerated.
            if (dsResults.Tables[0].Rows.Count > 0)
            {
                System.Windows.Forms.SaveFileDialog sSaveDlg = new System.Windows.Forms.SaveFileDialog();
                sSaveDlg.Filter = "XML files (*.xml)|*.xml|All Files (*.*)|*.*";
                sSaveDlg.Title = "Location to save report";

                if (sSaveDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Sorting the default view and copying it with ToTable yields a new table
                    // sorted by Name, leaving dsResults in enumeration order; the copy is then
                    // passed for writing.
                    DataSet newSet = new DataSet();
                    dsResults.Tables[0].DefaultView.Sort = "Name";
                    newSet.Tables.Add(dsResults.Tables[0].DefaultView.ToTable());
                    XMLSpreadsheetDatasetTools.WriteDatasetToXMLSpreadsheet(newSet, sSaveDlg.FileName);
                }
            }

        }

    }

    /// <summary>
    /// Values match the integers the native call reports through level; Report maps each to a
    /// display name.
    /// </summary>
    internal enum ConfigurationVariableLevels
    {
        CFGVAR_LEVEL_PREDEFINED = -2,
        CFGVAR_LEVEL_SYSENV = -1,
        CFGVAR_LEVEL_SYSTEM = 0,
        CFGVAR_LEVEL_APPL = 1,
        CFGVAR_LEVEL_SITE = 2,
        CFGVAR_LEVEL_PROJECT = 3,
        CFGVAR_LEVEL_USER = 4,
    };
}
