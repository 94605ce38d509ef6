/*
 * Holds a ShtrihM goods catalog in memory: a command string, product groups, products with their
 * units and attributes, tax groups and taxes. The lists start empty, so callers can add items at
 * once, either through the add methods or through the list properties. Once the catalog is filled,
 * products can be looked up by code. ShouldClearGoods reads the command string alone to decide
 * whether existing goods should be cleared. No method checks that a product's group or tax group
 * refers to an entry in the other lists.
 */
using App.GoodsUploading.Exchange.ShtrihM;
using System.Collections.Generic;
using System.Linq;

namespace OneCIntegrator.Models.ShtrihM.Export {
    public class ShtrihMGoodsCatalog {
        public string Command { get; set; }
        public List<ShtrihMProductGroup> Groups { get; set; } = new List<ShtrihMProductGroup>();
        public List<ShtrihMProduct> Products { get; set; } = new List<ShtrihMProduct>();

        public List<ShtrihMTaxGroup> TaxGroups { get; set; } = new List<ShtrihMTaxGroup>();
        public List<ShtrihMTax> Taxes { get; set; } = new List<ShtrihMTax>();


        public void AddProduct(ShtrihMProduct product) {
            Products.Add(product);
        }

        public void AddGroup(ShtrihMProductGroup group) {
            Groups.Add(group);
        }

        /// <summary>
        /// Scans the products in insertion order and compares codes with ordinal, case-sensitive
        /// string equality. With duplicate codes the first one added is returned, and null is
        /// returned when none match.
        /// </summary>
        public ShtrihMProduct GetProductOrNull(string code) {
            return Products.FirstOrDefault(x => x.Code == code);
        }

        /// <summary>
        /// Gives false for a null or empty command. Otherwise the command must contain "$$$CLR" and
        /// must not contain "{NO_TOV}". For example, "$$$CLR" gives true and "$$$CLR{NO_TOV}" gives
        /// false.
        /// </summary>
        public bool ShouldClearGoods() {
            if(string.IsNullOrEmpty(Command)) {
                return false;
            }

            return Command.Contains("$$$CLR") && !Command.Contains("{NO_TOV}");
        }
    }

    public class ShtrihMProduct {
        public string Code { get; set; }
        public string Name { get; set; }
        public string NameForPrinting { get; set; }
        public string Barcode { get; set; }
        public decimal? Price { get; set; }
        public decimal? Reminder { get; set; }
        public bool FractionalQuantity { get; set; }
        public int TaxGroup { get; set; }
        public string Article { get; set; }
        public string ParentGroup { get; set; }
        public List<ShtrihMProductUnit> Units { get; set; } = new List<ShtrihMProductUnit>();
        public ushort? Section { get; set; }
        public int PaymentSubjectType { get; set; }
        public string MarkType { get; set; }
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        public string UnitOfMeasurement { get; set; }

        public void Add(ShtrihMProductUnit unit) {
            Units.Add(unit);
        }

        /// <summary>
        /// Uses the dictionary indexer, so a repeated AttributeId overwrites the earlier value
        /// instead of throwing. A null AttributeId makes the dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public void Add(ProductAttribute attribute) {
            Attributes[attribute.AttributeId] = attribute.Value;
        }
    }

    public class ShtrihMProductUnit {
        public string Code { get; set; }
        public string Barcode { get; set; }
        public string Name { get; set; }
        public string NameForPrinting { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
    }

    public class ShtrihMProductGroup {
        public string Code { get; set; }
        public string Name { get; set; }
        public string ParentGroup { get; set; }
    }

    public class ShtrihMTax {

        public int Code { get; set; }
        public string Name { get; set; }
        public string NameForPrinting { get; set; }
        public decimal Rate { get; set; }
        public int Index { get; set; }
    }

    public class ShtrihMTaxGroup {
        public int Code { get; set; }
        public string Name { get; set; }
        public int TaxIndex { get; set; }
        public int TaxCode { get; set; }
    }
};
