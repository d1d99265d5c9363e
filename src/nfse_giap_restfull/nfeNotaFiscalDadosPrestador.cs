namespace nfse_giap_restfull
{
    /// <summary>
    /// 
    /// Classe de controle do objeto da nota fiscal de serviço, 
    /// para facilitar a implementação da interface do sistema webservice de cada município.
    /// 
    /// </summary>
    public class nfeNotaFiscalDadosPrestador
    {
        /// <summary>
        /// Inscrição Municipal do prestador para este procedimento
        /// </summary>
        public string im;

        /// <summary>
        /// Número do RPS do prestador
        /// </summary>  
        public string numeroRps;

        /// <summary>
        /// Data de Emissão da NFS-e   
        /// </summary>    
        public string dataEmissao;
    }
}
