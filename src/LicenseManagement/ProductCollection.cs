/*
 * A bindable list of products, used for the license's products serialized under "products".
 */
using System;
using System.ComponentModel;

namespace Belveza.Security.LicenseManagement
{
    [Serializable()]
    public class ProductCollection : BindingList<Product>
    {
    }
}
