/*
 * Holds a video file's full path and file name, and whether the file existed when the object was
 * built. ToString gives the name shown in a list, prefixed with "!" when the file was missing.
 */
using System.IO;

namespace Belrolix.Application.MovieSplitter.Server
{
    /// <summary>
    /// 動画のパスとファイル名を保持するためクラスです。
    /// </summary>
    internal class FilePathAndName
    {
        /// <summary>
        /// 動画のフルパスです。
        /// </summary>
        public string FilePath;

        /// <summary>
        /// 動画のファイル名です。
        /// </summary>
        public string FileName;

        /// <summary>
        /// ファイルが存在するかを表すフラグです。
        /// </summary>
        public bool FileCanOpen;

        /// <summary>
        /// ファイルが開かれているかを表すフラグです。
        /// </summary>
        public bool FileOpen;

        /// <summary>
        /// FilePathAndNameの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="path">動画のパス</param>
        public FilePathAndName(string path)
        {
            this.FilePath = path;
            this.FileName = Path.GetFileName(path);
            // Checked once here and never refreshed. File.Exists also returns false for a null or
            // malformed path.
            this.FileCanOpen = File.Exists(path);
        }

        /// <summary>
        /// コレクションに表示される文字列を返すために使われます。
        /// </summary>
        /// <returns>ファイル名。ファイルが存在しなければ先頭に"!"を付けて返されます。</returns>
        public override string ToString()
        {
            if (this.FileCanOpen)
            {
                return this.FileName;
            }
            else
            {
                return "!" + this.FileName;
            }
        }
    }
}
