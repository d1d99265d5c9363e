namespace nfse_giap_restfull
{
    /// <summary>
    /// 
    /// Estrutura de dados do Tomador do serviço
    /// 
    /// </summary>
    public class nfeNotaFiscalDadosTomador
    {
        /// <summary>
        /// Bairro para endereço do tomador
        /// </summary> 
        public string bairro;

        /// <summary>
        /// Código de Endereçamento Postal
        /// </summary>  
        public string cep;

        /// <summary>
        /// Cidade do tomador do serviço
        /// </summary>
        public string cidade;

        /// <summary>
        /// Complemento para endereço do tomador de serviço
        /// </summary> 
        public string complemento;

        /// <summary>
        /// CPF ou CNPJ, sem pontos ou barras, do tomador do serviço
        /// </summary>   
        public string documento;

        /// <summary>
        /// E-mail do tomador do serviço
        /// </summary>
        public string email;
        
        /// <summary>
        /// Razão social do tomador do serviço
        /// </summary> 
        public string nomeTomador;

        /// <summary>
        /// Inscrição estadual do tomador do serviço
        /// </summary> 
        public string ie;
        
        /// <summary>
        /// Endereço jurídico do tomador do serviço
        /// </summary>
        public string logradouro;

        /// <summary>
        /// Número para endereço do tomador de serviço
        /// </summary> 
        public string numero;

        /// <summary>
        /// Nome do país para o endereço do tomador de serviço
        /// </summary> 
        public string pais;

        /// <summary>
        /// Tipo do documento do tomador do serviço
        /// </summary> 
        public string tipoDoc;

        /// <summary>
        /// Unidade da federação para o endereço do tomador de serviço
        /// </summary> 
        public string uf;
    }
}
