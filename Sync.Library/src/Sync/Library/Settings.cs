/*
 * Holds two static connection strings, both empty until assigned; data access opens contexts with
 * ConnStringMain.
 */
using Csla;
using Csla.Data;
using System.Linq.Expressions;
using DALRetail;

namespace Sync.Library
{
    public class Settings
    {
        public Settings()
        {
        }

        public static string ConnStringMain = "";
        public static string ConnStringRemote = "";
    }
}
