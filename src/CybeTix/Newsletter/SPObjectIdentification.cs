/*
 * Bundles a SharePoint object kind with its Guid and title in one holder, whose public fields the
 * constructor fills but later code may overwrite.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System;
using System.Xml.Serialization;

namespace CybeTix.Newsletter
{
    public class SPObjectIdentification
    {
        public SPObject SPObject;
        public Guid ID;
        public string Title;

        /// <summary>
        /// Stores each argument as given, without null or empty-Guid checks.
        /// </summary>
        public SPObjectIdentification(SPObject _spObject, Guid _id, string _title)
        {
            this.SPObject = _spObject;
            this.ID = _id;
            this.Title = _title;
        }
    }
}
