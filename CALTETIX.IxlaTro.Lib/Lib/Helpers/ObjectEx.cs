/*
 * Copies public property values from src to dst by matching property names through reflection,
 * then returns the same dst.
 */
using System;
using System.Linq;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    public static class ObjectEx
    {
        public static D Copy<D, S>(D dst, S src)
        {
            var prop_d = typeof(D).GetProperties();
            var prop_s = typeof(S).GetProperties();
            foreach(var prop in prop_d)
            {
                // A property that cannot be copied, for example because it has no setter or its
                // type does not match, is skipped silently so the remaining properties still copy.
                try
                {
                    var p = prop_s.SingleOrDefault(s => s.Name == prop.Name);
                    if(p != null)
                    {
                        prop.SetValue(dst, p.GetValue(src));
                    }
                }
                catch(Exception)
                {
                }
            }
            return dst;
        }
    }
}
