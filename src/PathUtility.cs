/*
 * String tests and a path rewrite used to decide which links in a built page point at local files,
 * and to re-express those links relative to the page's folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace HTML_PageBuilder
{
    static class PathUtility
    {
        /// <summary>
        /// True for any relative reference and for absolute URIs that point at the loopback host.
        /// </summary>
        public static bool IsPathValid(string pathString)
        {
            Uri pathUri;
            return Uri.TryCreate(pathString, UriKind.RelativeOrAbsolute, out pathUri) && pathUri != null && (!pathUri.IsAbsoluteUri || pathUri.IsLoopback);
        }

        public static bool IsLocalPath(string path)
        {
            return !path.StartsWith("http") && !path.StartsWith("mailto:") && !path.StartsWith("/") && !path.StartsWith("\\") ;
        }

        public static bool IsRelativePath(string path)
        {
            return !Path.IsPathRooted(path);
        }

        /// <summary>
        /// Drops the leading folders the page path and the link share, adds one '..' per remaining
        /// folder of the page, then appends the rest of the link. Example: page 'blog/a.html' and
        /// link 'blog/img/x.png' share 'blog', giving 'img/x.png'. Folder names compare
        /// case-insensitively, and the last parts, the file names, are never compared.
        /// </summary>
        public static string MakePathRelative(string basePath, string absolutePath)
        {
            if(string.IsNullOrEmpty(absolutePath))
            {
                return basePath;
            } else if(string.IsNullOrEmpty(basePath) || basePath == absolutePath)
            {
                return string.Empty;
            }

            char directorySeperator = Path.DirectorySeparatorChar;
            // The output uses '/' when the link contains any '/', else '\'.
            if (absolutePath.Contains('/'))
            {
                directorySeperator = '/';
            } else
            {
                directorySeperator = '\\';
            }

            string[] baseParts = basePath.Split(new char[] { '/', '\\' });
            string[] absoluteParts = absolutePath.Split(new char[] { '/', '\\' });

            int indexOfEnd = 0;
            for (indexOfEnd = 0; indexOfEnd < baseParts.Length-1 && indexOfEnd < absoluteParts.Length-1; indexOfEnd++)
            {
                if(baseParts[indexOfEnd].ToLower() != absoluteParts[indexOfEnd].ToLower())
                {
                    break;
                }
            }

            StringBuilder result = new StringBuilder();
            result.Insert(0, ".." + directorySeperator, baseParts.Length - indexOfEnd - 1);
            for(int i = indexOfEnd;  i < absoluteParts.Length; i ++)
            {
                result.Append(absoluteParts[i] + directorySeperator);
            }

            return result.ToString().Trim(new char[] { directorySeperator });
        }

    }
}
