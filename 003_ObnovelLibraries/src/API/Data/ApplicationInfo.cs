/*
 * Holds a single application identifier as a settable GUID property.
 */
using System;

namespace Obnovel.Libraries.API.Data
{
    public class ApplicationInfo
    {
        public Guid AppGUID { get; set; }
    }
}
