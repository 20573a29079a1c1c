using System;
using System.Collections.Generic;
using System.IO;
using MEC.Configuration.Base.ControlLists;

namespace MEC.Configuration.Base.ControlLists
{
    /// <summary>
    /// How an entry matches: the full address, or the domain of the address.
    /// </summary>
    public enum EmailType
    {
        tFullEntry,
        tEmailDomain
    }

    public class GlobalWhitelist
    {
        public readonly String Email;
        public readonly EmailType Type;

        public GlobalWhitelist(String email, EmailType type)
        {
            Email = email;
            Type = type;
        }
    }

    public class GlobalBlacklist
    {
        public readonly String Email;
        public readonly EmailType Type;

        public GlobalBlacklist(String email, EmailType type)
        {
            Email = email;
            Type = type;
        }
    }
}

namespace MailEssentials.ControlLists
{
    public enum SetupType
    {
        Database
    }

    /// <summary>
    /// Hands out the handlers of the global control lists.
    /// </summary>
    public class CDBFactory
    {
        public CDBFactory(SetupType setupType)
        {
            // Database is the only setup type.
        }

        public GWL.CGWL_DBHandler GetGlobalWhitelistDB()
        {
            return new GWL.CGWL_DBHandler();
        }

        public GBL.CGBL_DBHandler GetGlobalBlacklistDB()
        {
            return new GBL.CGBL_DBHandler();
        }
    }

    /// <summary>
    /// A global control list kept in a file under the control list data path, one
    /// "entry TAB type" line an entry; entries are compared without case.
    /// </summary>
    public abstract class CListDBHandler
    {
        private readonly String fileName;
        private String file;

        protected CListDBHandler(String fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Opens the list in the data path, making both when missing; false when that fails.
        /// </summary>
        public bool Init(String path)
        {
            try
            {
                Directory.CreateDirectory(path);
                file = Path.Combine(path, fileName);
                if (!File.Exists(file))
                    File.WriteAllText(file, String.Empty);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the entry, or gives the entry already there the new type.
        /// </summary>
        protected void AddOrUpdate(String email, EmailType type)
        {
            List<String> lines = new List<String>(File.ReadAllLines(file));
            String line = email + "\t" + type;
            int i = lines.FindIndex(delegate(String l) { return l.Split('\t')[0].Equals(email, StringComparison.OrdinalIgnoreCase); });
            if (i < 0)
                lines.Add(line);
            else
                lines[i] = line;
            File.WriteAllLines(file, lines.ToArray());
        }
    }
}

namespace MailEssentials.ControlLists.GWL
{
    public class CGWL_DBHandler : CListDBHandler
    {
        public CGWL_DBHandler() : base("GlobalWhitelist.dat")
        {
        }

        public void AddOrUpdate(GlobalWhitelist entry)
        {
            AddOrUpdate(entry.Email, entry.Type);
        }
    }
}

namespace MailEssentials.ControlLists.GBL
{
    public class CGBL_DBHandler : CListDBHandler
    {
        public CGBL_DBHandler() : base("GlobalBlacklist.dat")
        {
        }

        public void AddOrUpdate(GlobalBlacklist entry)
        {
            AddOrUpdate(entry.Email, entry.Type);
        }
    }
}
