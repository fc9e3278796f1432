using System;
using System.Collections.Generic;
using Classes;
using TempReport.API;

namespace TempReportCore
{
    /// <summary>
    /// Access to the loggers: this installation's home domain and the passwords known for each item. The Password
    /// objects handed out are kept per item, so the rights a refresh reads into them stay.
    /// </summary>
    public static class AccessControl
    {
        public enum ItemType
        {
            Logger,
        }

        /// <summary>
        /// A domain or a password as it is sent to a logger, with the rights the logger last granted it
        /// </summary>
        public class Password
        {
            public DomPass DomPass;
            public uint passwordHash;
            public Permissions permissions;
            public DateTime? SecurityTimeStamp;
        }

        /// <summary>
        /// This installation's home domain
        /// </summary>
        public static uint Domain { get; set; }

        private static Dictionary<string, Password> domains = new Dictionary<string, Password>();
        private static Dictionary<string, List<Password>> passwords = new Dictionary<string, List<Password>>();

        /// <summary>
        /// The access of a domain to an item
        /// </summary>
        public static Password getDomainAccess(ItemType type, int serial, uint domain)
        {
            lock (domains)
            {
                string key = type + "/" + serial + "/" + domain;
                if (!domains.ContainsKey(key))
                {
                    domains[key] = new Password() { DomPass = DomPass.Domain, passwordHash = domain };
                }
                return domains[key];
            }
        }

        /// <summary>
        /// The passwords known for an item; a password added to the list is kept with it
        /// </summary>
        public static List<Password> getPasswords(ItemType type, int serial)
        {
            lock (passwords)
            {
                string key = type + "/" + serial;
                if (!passwords.ContainsKey(key))
                {
                    passwords[key] = new List<Password>();
                }
                return passwords[key];
            }
        }

        /// <summary>
        /// The home domain's access to a logger if it holds the rights asked for, else a password that holds them,
        /// else the home domain's access (the logger then refuses what it does not allow)
        /// </summary>
        public static Password GetAccessFor(Permissions required, int serial)
        {
            Password domain = getDomainAccess(ItemType.Logger, serial, Domain);
            if ((domain.permissions & required) == required)
            {
                return domain;
            }
            foreach (Password p in getPasswords(ItemType.Logger, serial))
            {
                if ((p.permissions & required) == required)
                {
                    return p;
                }
            }
            return domain;
        }
    }
}
