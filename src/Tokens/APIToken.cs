/*
 * Data record for one API token: code, optional expiry, user name, lock flag, and an initially
 * empty list of application names.
 */
using System;
using System.Collections.Generic;

namespace Belveza.Security.Tokens
{
    public class APIToken
    {
        public string Token { get; set; }

        public DateTime? ValidUntil { get; set; }

        public List<string> Applications { get; set; } = new List<string>();

        public string UserName { get; set; }

        public bool Locked { get; set; }
    }
}
