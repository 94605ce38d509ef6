/*
 * Carries an import id as a nullable long, so it may be absent.
 */
namespace OneCIntegrator.Models.ShtrihM {
    public class ShtrihMInitialImportResponse {
        public long? ImportId { get; set; }
    }
}
