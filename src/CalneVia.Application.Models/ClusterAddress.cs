/*
 * Pairs an address string with an integer version number.
 */
using System;

namespace CalneVia.Application.Models
{
    public class ClusterAddress
    {
       public int Version { get; set; }
       public string? Address { get; set; }
    }
}
