/*
 * Holds one parsed FTP directory entry; Init resets every field to empty or zero.
 */
namespace zConfig
{
    /// <summary>
    /// Строка листинга каталога FTP.
    /// </summary>
    struct ItemInfo
    {
        public string name;
        public string fullPath;
        public bool isDirectory;
        public long size;
        public string permission;

        public void Init()
        {
            // Strings start empty rather than null.
            name = fullPath = permission = "";
            isDirectory = false;
            size = 0;
        }
    }
}
