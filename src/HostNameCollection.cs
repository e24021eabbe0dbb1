/*
 * Holds HostName items in a serializable BindingList that raises change notifications for data
 * binding.
 */
using System;
using System.ComponentModel;
namespace Belveza.Security
{
    [Serializable()]
    public class HostNameCollection : BindingList<HostName>
    {
    }
}
