/*
 * A bindable list of license options, with lookup by product and a helper that adds an option
 * under a fresh GUID id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Belveza.Security.LicenseManagement
{
    [Serializable()]
    public class LicenseOptionCollection : BindingList<LicenseOption>
    {
        public LicenseOption[] GetByProduct(string productName)
        {
            List<LicenseOption> list = new List<LicenseOption>();
            foreach (var item in this.Items)
            {
                // Matching ignores case, and the result is a new array that is empty when no
                // option matches.
                if (string.Compare(item.ProductName, productName, true) == 0)
                {
                    list.Add(item);
                }
            }
            return list.ToArray();
        }

        public void AddOption(string productName, string name, string val)
        {
            // Each added option gets a new GUID string as its Id, so repeated calls with the same
            // values still produce distinct entries.
            this.Add(new LicenseOption()
            {
                Id = Guid.NewGuid().ToString(),
                ProductName = productName,
                Name = name,
                Value = val
            });
        }
    }
}
