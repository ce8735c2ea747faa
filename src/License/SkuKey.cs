namespace SOLNOTEC.License {
    // Le parti del nome di un file di licenza: "key~sku[~id[~version[~bundle]]]"
    public class SkuKey {
        public string sku     = string.Empty;
        public string key     = string.Empty;
        public string id      = string.Empty;
        public string version = string.Empty;
        public string bundle  = string.Empty;
        public bool   isEntry;
    }
}
