namespace nfse_giap_restfull
{
    /// <summary>
    /// 
    /// Estrutura que irá armazenar o Endereço da execução do serviço.
    /// 
    /// </summary>
    public class nfeNotaFiscalDadosServico
    {
        /// <summary>
        /// Bairro para endereçamento da EXECUÇÃO DO SERVIÇO
        /// </summary> 
        public string bairro;

        /// <summary>
        /// Código de endereçamento postal da EXECUÇÃO DO SERVIÇO
        /// </summary>  
        public string cep;

        /// <summary>
        /// Cidade para endereçamento da EXECUÇÃO DO SERVIÇO
        /// </summary> 
        public string cidade;

        /// <summary>
        /// Complemento para endereçamento da EXECUÇÃO DO SERVIÇO
        /// </summary> 
        public string complemento;

        /// <summary>
        /// Endereço jurídico da EXECUÇÃO DO SERVIÇO
        /// </summary> 
        public string logradouro;

        /// <summary>
        /// Número do endereço jurídico da EXECUÇÃO DO SERVIÇO
        /// </summary> 
        public string numero;

        /// <summary>
        /// País do endereço jurídico da EXECUÇÃO DO SERVIÇO
        /// </summary> 
        public string pais;

        /// <summary>
        /// Unidade da Federação do endereço jurídico da EXECUÇÃO DO SERVIÇO
        /// </summary> 
        public string uf;
    }
}
