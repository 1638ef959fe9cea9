/*
 * Holds the purchase details sent to the service: user, serial, SKU and products, plus user
 * contact fields. Setting ProductId also rebuilds Products by splitting it on commas. The two stay
 * in step only as long as callers set ProductId rather than Products directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoVik.Models
{
    public class StoreRequestPackage
    {
        public const String FusionEmailString = "fusionemail:";
        public String UserId { get; set; }
        public String Serial { get; set; }
        public String SKU { get; set; }
        private String productId = null;
        public String ProductId { 
            get
            {
                return productId;
            }
            set
            {
                productId = value;
                SplitList(productId);
            }
        }
        public List<String> Products { get; set; }
        public String UserEmail { get; set; }
        public String UserFirstName { get; set; }
        public String UserLastName { get; set; }

        /// <summary>
        /// Splitting keeps spaces and empty entries: "A,B" gives ["A","B"], "A, B" gives ["A","
        /// B"], "A," gives ["A",""], and "A" gives a one-item list.
        /// </summary>
        private void SplitList(String pid)
        {
            if (this.ProductId.Contains(','))
            {
                this.Products = pid.Split(',').ToList();
            }
            else
            {
                this.Products = new List<string>();
                this.Products.Add(pid);
            }
        }
    }
}
