/*
 * Declares the calls into the dmscli.dll document-store client and two enums of property ids, and
 * builds a folder lookup on top of them. Each string-property import returns a pointer, which a
 * public wrapper of the same name copies into a managed string. The Select calls fill a selection
 * that the Get...Property calls then read by index, so a select must come before any read.
 * ProjectNoFromPath follows that order for each path segment, replacing the selection as it goes
 * down one folder level at a time.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ReportOnConfigVars
{
    /// <summary>
    /// The document-store client (dmscli.dll) calls used by the keyins. Get...Property reads entry
    /// index of the current selection, which the Select... calls fill.
    /// </summary>
    public class PWWrapper
    {
        /// <summary>
        /// Marshalled as a 32-bit integer, so each member's number is the id that dmscli receives.
        /// </summary>
        public enum DocumentProperty
        {
            DMSCLI_DOC_PROP_NO = 1,
            DMSCLI_DOC_PROP_PROJECTNO = 2,
            DMSCLI_DOC_PROP_NAME = 3,
            DMSCLI_DOC_PROP_FILENAME = 4,
            DMSCLI_DOC_PROP_DESCRIPTION = 5,
            DMSCLI_DOC_PROP_VERSIONDESCR = 6,
            DMSCLI_DOC_PROP_CREATETIMEDATE = 7,
            DMSCLI_DOC_PROP_UPDATETIMEDATE = 8,
            DMSCLI_DOC_PROP_FILEUPDATETIME = 9,
            DMSCLI_DOC_PROP_LASTCHECKOUT = 10,
        };

        /// <summary>
        /// As with DocumentProperty, the numeric value of each member is what is passed through.
        /// </summary>
        public enum ProjectProperty
        {
            DMSCLI_PROJECT_PROP_ID = 1,
            DMSCLI_PROJECT_PROP_NAME = 2,
            DMSCLI_PROJECT_PROP_PROJDESC = 3,
        };

        [DllImport("dmscli.dll", CharSet = CharSet.Ansi)]
        public static extern bool aaApi_Initialize(Int32 ulModule);

        [DllImport("dmscli.dll", CharSet = CharSet.Ansi)]
        public static extern bool aaApi_GetActiveDatasourceName(StringBuilder sbDatasource, Int32 iBufferSize);

        [DllImport("dmscli.dll", CharSet = CharSet.Ansi)]
        public static extern int aaApi_SelectDocument(Int32 lProjectNo, Int32 lDocumentNo);

        /// <summary>
        /// Passed by ref, so dmscli gets a pointer to the caller's 16-byte Guid rather than a copy.
        /// </summary>
        [DllImport("dmscli.dll", CharSet = CharSet.Ansi)]
        public static extern int aaApi_GUIDSelectDocument(ref System.Guid docGuid);

        /// <summary>
        /// CharSet.Ansi makes each String argument an ANSI char buffer for the call.
        /// </summary>
        [DllImport("dmscli.dll", CharSet = CharSet.Ansi)]
        public static extern int aaApi_SelectDocumentsByNameProp(Int32 lProjectNo, String sName, String sFileName, String sDesc, String sVersion);

        [DllImport("dmscli.dll", CharSet = CharSet.Ansi)]
        public static extern int aaApi_SelectProject(Int32 lProjectNo);

        [DllImport("dmscli.dll", CharSet = CharSet.Ansi)]
        public static extern int aaApi_SelectChildProjects(Int32 lParentProjectNo);

        /// <summary>
        /// sbPath receives the path, and iBufferSize is the count of characters the builder can
        /// take.
        /// </summary>
        [DllImport("dmscli.dll", CharSet = CharSet.Ansi)]
        public static extern bool aaApi_GetProjectNamePath(Int32 lProjectNo, bool bUseDesc, char cSeparator, StringBuilder sbPath, Int32 iBufferSize);

        [DllImport("dmscli.dll", CharSet = CharSet.Ansi)]
        public static extern int aaApi_GetDocumentNumericProperty(DocumentProperty lPropertyId, Int32 lIndex);

        [DllImport("dmscli.dll", CharSet = CharSet.Ansi)]
        public static extern int aaApi_GetProjectNumericProperty(ProjectProperty lPropertyId, Int32 lIndex);

        // The strings are dmscli's own buffers, so they are copied rather than freed.
        [DllImport("dmscli.dll", CharSet = CharSet.Ansi, EntryPoint = "aaApi_GetDocumentStringProperty")]
        private static extern System.IntPtr GetDocumentStringProperty(DocumentProperty lPropertyId, Int32 lIndex);

        [DllImport("dmscli.dll", CharSet = CharSet.Ansi, EntryPoint = "aaApi_GetProjectStringProperty")]
        private static extern System.IntPtr GetProjectStringProperty(ProjectProperty lPropertyId, Int32 lIndex);

        /// <summary>
        /// PtrToStringAnsi returns null for a zero pointer, so callers can get null here.
        /// </summary>
        public static String aaApi_GetDocumentStringProperty(DocumentProperty lPropertyId, Int32 lIndex)
        {
            return Marshal.PtrToStringAnsi(GetDocumentStringProperty(lPropertyId, lIndex));
        }

        public static String aaApi_GetProjectStringProperty(ProjectProperty lPropertyId, Int32 lIndex)
        {
            return Marshal.PtrToStringAnsi(GetProjectStringProperty(lPropertyId, lIndex));
        }

        /// <summary>
        /// Returns the number of the folder that a path such as \A\B names, walking it by name from
        /// the top folder, or 0 when a segment is not found.
        /// </summary>
        public static int ProjectNoFromPath(String sPath)
        {
            // The first segment is looked up among the children of folder number 0, that is, the
            // top level.
            int iProjectNo = 0;
            // Both separator kinds are accepted and empty entries are dropped, so "/A//B/" walks A
            // then B; an empty path makes no call and returns 0.
            foreach (String sName in sPath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int iChildNo = 0;
                // Each call replaces the selection, so indexes below refer only to this folder's
                // children.
                int iCount = aaApi_SelectChildProjects(iProjectNo);
                // The search stops at the first case-insensitive name match, so if two folders
                // share a name, the earlier one in selection order wins.
                for (int i = 0; i < iCount && iChildNo == 0; i++)
                {
                    if (String.Compare(aaApi_GetProjectStringProperty(ProjectProperty.DMSCLI_PROJECT_PROP_NAME, i), sName, true) == 0)
                        iChildNo = aaApi_GetProjectNumericProperty(ProjectProperty.DMSCLI_PROJECT_PROP_ID, i);
                }
                // A missing segment, or an id below 1, ends the walk with 0. For "\A\B", if A is
                // found but B is not, the result is 0 rather than A's number.
                if (iChildNo < 1)
                    return 0;
                iProjectNo = iChildNo;
            }
            return iProjectNo;
        }
    }
}
