/*
 * Holds a list of ShtrihM import transactions; the list starts null.
 */
using System.Collections.Generic;

namespace OneCIntegrator.Models.ShtrihM {
    public class ShtrihMImportResponse {
        public List<ShtrihMImportTransaction> Transactions { get; set; }
    }
}
