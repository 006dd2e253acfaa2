/*
 * Saves the first file posted in a request under a per-board folder below the Data root and
 * replies with an XML result. The board folder comes from the BoardID form field, must resolve
 * inside the root, and is created if it is missing. The file name loses any directory part, is
 * refused if its extension is in the script list, and is made unique before saving. The saved file
 * is then opened as a bitmap to report its width and height. A request with no file, or with an
 * empty file, gets the status-0 reply.
 */
using System;
using System.Web;
using System.IO;
using System.Text;
using System.Drawing;

namespace Flash {
    public class FlashFileUploadHandler : IHttpHandler {

        /// <summary>
        /// Every board folder is built from this virtual root, and its mapped physical path is the
        /// base that board folders must stay inside.
        /// </summary>
        private const string FILEROOT = "/Data/";
        private const string EMPTYSTATUS = "<result><status>0</status><message>No files selected</message></result>";
        /// <summary>
        /// The extension is lowercased before lookup, so ".ASPX" matches too; a name with no
        /// extension yields "" and passes.
        /// </summary>
        private static readonly string[] SCRIPT_EXTENSIONS = { ".aspx", ".ashx", ".asmx", ".ascx", ".asax", ".master", ".svc", ".soap", ".rem", ".axd", ".config" };

        #region IHttpHandler Members

        /// <summary>
        /// The handler keeps no per-request fields, only constants, so one instance can serve many
        /// requests.
        /// </summary>
        public bool IsReusable {
            get {
                return true;
            }
        }

        public void ProcessRequest(HttpContext context) {
            context.Response.ContentType = "text/xml";
            System.Threading.Thread.Sleep(1000);

            // A missing field gives board "1"; an empty value is kept, which makes the folder
            // "/Data//".
            string BoardID = context.Request.Form["BoardID"] == null ? "1" : context.Request.Form["BoardID"];

            if (context.Request.Files.Count > 0) {
                HttpPostedFile uploadedFile = context.Request.Files[0];

                if (uploadedFile != null && uploadedFile.ContentLength > 0) {
                    string virtual_dir_path = FILEROOT + BoardID + "/";
                    string physical_dir_path = context.Server.MapPath(virtual_dir_path);
                    if (!IsInsideFolder(physical_dir_path, context.Server.MapPath(FILEROOT)))
                        throw new HttpException(400, "Invalid board");

                    DirectoryInfo DI = new DirectoryInfo(physical_dir_path);
                    if (!DI.Exists) DI.Create();
                    // Keeps only the last path segment of the client-sent name, e.g.
                    // "C:\pics\a.png" becomes "a.png".
                    string file_name = Path.GetFileName(uploadedFile.FileName.Trim());
                    if (Array.IndexOf(SCRIPT_EXTENSIONS, Path.GetExtension(file_name).ToLowerInvariant()) >= 0)
                        throw new HttpException(400, "Invalid file type");
                    string unique_file_name = GetUniqueFileName(physical_dir_path, file_name);
                    uploadedFile.SaveAs(physical_dir_path + unique_file_name);

                    // The first eight GUID characters plus the current millisecond (0–999), e.g.
                    // "3f2a9c1b" + "57"; it is only echoed back and plays no part in the stored
                    // name.
                    string uid = Guid.NewGuid().ToString().Substring(0, 8) + System.DateTime.Now.Millisecond;

                    string[] file_size = GetImageSize(physical_dir_path + unique_file_name);
                    // An empty array means the file could not be read as an image, so fixed 500 by
                    // 400 dimensions are reported.
                    if (file_size.Length != 2) {
                        file_size = new string[2];
                        file_size[0] = "500";
                        file_size[1] = "400";
                    }
                    StringBuilder str = new StringBuilder();
                    str.Append("<result><status>1</status><message>Upload Completed</message>");
                    str.Append("<id>" + uid + "</id>");
                    // The path is relative to the Data root and uses the renamed file name.
                    str.Append("<path>" + BoardID + "/" + unique_file_name + "</path>");
                    str.Append("<width>" + file_size[0] + "</width>");
                    str.Append("<height>" + file_size[1] + "</height>");
                    str.Append("</result>");

                    context.Response.Write(str.ToString());
                } else
                    context.Response.Write(EMPTYSTATUS);
            } else
                context.Response.Write(EMPTYSTATUS);

            context.Response.Flush();
            context.Response.End();
        }

        private string[] GetImageSize(string pFilePath) {
            string[] size = new string[2];

            try {
                // The using block releases the file handle. Only ArgumentException, which Bitmap
                // raises for data it cannot decode, is caught; any other error propagates.
                using (Bitmap objBitmap = new Bitmap(pFilePath)) {
                    size[0] = objBitmap.Width.ToString();
                    size[1] = objBitmap.Height.ToString();
                }
            } catch (ArgumentException) {
                return new string[0];
            }

            return size;
        }

        /// <summary>
        /// Both paths are normalised and given a trailing separator, so a root of "C:\Data\" does
        /// not accept "C:\Database\". A BoardID such as "..\x" resolves outside the root and fails
        /// the check. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string pPath, string pRoot) {
            string root = Path.GetFullPath(pRoot);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(pPath);
            if (!full.EndsWith(Path.DirectorySeparatorChar.ToString()))
                full += Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Inserts a growing counter before the last dot until no file has that name: "a.png"
        /// becomes "a(1).png", then "a(2).png". "a.tar.gz" becomes "a.tar(1).gz", and a name with
        /// no dot gets the counter at its end.
        /// </summary>
        private string GetUniqueFileName(string pDirPath, string pFileName) {
            int DotIndex = pFileName.LastIndexOf(".");
            if (DotIndex < 0) DotIndex = pFileName.Length;
            string filename = pFileName.Substring(0, DotIndex);
            string ext = pFileName.Substring(DotIndex);

            bool Found = true;
            int Count = 0;
            while (Found) {
                if (File.Exists(Path.Combine(pDirPath, pFileName))) {
                    Count++;
                    pFileName = filename + "(" + Count + ")" + ext;
                } else
                    Found = false;
            }

            return pFileName;
        }

        #endregion

    }
}
