/*
 * Holds only a package string, with no serial number or signature.
 */
namespace Obnovel.PWG4.WS.Client.Models
{
    public class UpdaPackageRequest {
        public string package { get; set; }
    }  
}
