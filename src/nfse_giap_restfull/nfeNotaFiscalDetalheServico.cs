namespace nfse_giap_restfull
{ 
    /// <summary>
    /// One service line of the invoice; the detail holds a single item, not a list.
    /// </summary>
    public class nfeNotaFiscalDetalheServicoItem
    {
        public string cnae;
        public string codigo;
        public string descricao;
        /// <summary>
        /// Rate stored as a plain decimal; whether it is a percentage or a fraction is left to the
        /// code that fills it.
        /// </summary>
        public decimal aliquota;
        public decimal valor;
    }


    public class nfeNotaFiscalDetalheServico
    { 
        /// <summary>
        /// Alíquota da COFINS, se houver
        /// </summary>  
        public decimal cofins;

        /// <summary>
        /// Alíquota da CSLL, se houver
        /// </summary>   
        public decimal csll;

        /// <summary>
        /// Valor a abater da nota referente ao material
        /// </summary>
        public decimal deducaoMaterial;
        
        /// <summary>
        /// Discount applied regardless of conditions, kept apart from the material deduction.
        /// </summary>
        public decimal descontoIncondicional;
        
        /// <summary>
        /// Alíquota da INSS, se houver
        /// </summary>   
        public decimal inss;

        /// <summary>
        /// Alíquota do IR, se houver
        /// </summary>   
        public decimal ir;

        /// <summary>
        /// Indica se a nota é com retenção de ISS
        /// </summary>
        public sbyte issRetido;

        /// <summary>
        /// Only one item per invoice can be carried here; several services must be merged into it.
        /// </summary>
        public nfeNotaFiscalDetalheServicoItem item;

        public string obs;

        public decimal pisPasep;
    }
}
