// Stand-in for the gateway program's ABRASF NFS-e types (namespace nfsetipos): only the members that
// the plug-in uses, as public fields that XmlSerializer reads from an envelope file with plain names.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
   public enum ItemChoiceType { Cnpj, Cpf }

   public class tcCpfCnpj
   {
      [XmlElement("Cnpj", typeof(string))]
      [XmlElement("Cpf", typeof(string))]
      [XmlChoiceIdentifier("ItemElementName")]
      public string Item;
      [XmlIgnore]
      public ItemChoiceType ItemElementName;
   }

   public class EnviarLoteRpsEnvio
   {
      public tcLoteRps LoteRps;
   }

   public class tcLoteRps
   {
      public string NumeroLote;
      public tcCpfCnpj CpfCnpj;
      public string InscricaoMunicipal;
      public int QuantidadeRps;
      [XmlArrayItem("Rps")]
      public tcDeclaracaoPrestacaoServico[] ListaRps;
   }

   public class tcDeclaracaoPrestacaoServico
   {
      public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
   }

   public class tcInfDeclaracaoPrestacaoServico
   {
      public tcInfRps Rps;
      public tcDadosServico Servico;
      public tcIdentificacaoPrestador Prestador;
      public tcDadosTomador Tomador;
      public sbyte OptanteSimplesNacional;
      public sbyte IncentivoFiscal;
   }

   public class tcInfRps
   {
      public tcIdentificacaoRps IdentificacaoRps;
      public DateTime DataEmissao;
      public sbyte Status;
   }

   public class tcIdentificacaoRps
   {
      public string Numero;
      public string Serie;
      public sbyte Tipo;
   }

   public class tcDadosServico
   {
      public tcValoresDeclaracaoServico Valores;
      public sbyte IssRetido;
      public string ItemListaServico;
      public int CodigoCnae;
      public string CodigoTributacaoMunicipio;
      public string Discriminacao;
      public int CodigoMunicipio;
      public sbyte ExigibilidadeISS;
   }

   public class tcValoresDeclaracaoServico
   {
      public decimal ValorServicos;
      public decimal ValorDeducoes;
      [XmlIgnore] public bool ValorDeducoesSpecified;
      public decimal ValorPis;
      [XmlIgnore] public bool ValorPisSpecified;
      public decimal ValorCofins;
      [XmlIgnore] public bool ValorCofinsSpecified;
      public decimal ValorInss;
      [XmlIgnore] public bool ValorInssSpecified;
      public decimal ValorIr;
      [XmlIgnore] public bool ValorIrSpecified;
      public decimal ValorCsll;
      [XmlIgnore] public bool ValorCsllSpecified;
      public decimal OutrasRetencoes;
      [XmlIgnore] public bool OutrasRetencoesSpecified;
      public decimal ValorIss;
      [XmlIgnore] public bool ValorIssSpecified;
      public decimal Aliquota;
      public decimal DescontoIncondicionado;
      [XmlIgnore] public bool DescontoIncondicionadoSpecified;
      public decimal DescontoCondicionado;
      [XmlIgnore] public bool DescontoCondicionadoSpecified;
   }

   public class tcIdentificacaoPrestador
   {
      public tcCpfCnpj CpfCnpj;
      public string InscricaoMunicipal;
   }

   public class tcDadosPrestador
   {
      public tcIdentificacaoPrestador IdentificacaoPrestador;
      public tcEndereco Endereco;
   }

   public class tcDadosTomador
   {
      public tcIdentificacaoTomador IdentificacaoTomador;
      public string RazaoSocial;
      public tcEndereco Endereco;
      public tcContato Contato;
   }

   public class tcIdentificacaoTomador
   {
      public tcCpfCnpj CpfCnpj;
      public string InscricaoMunicipal;
   }

   public class tcEndereco
   {
      public string Endereco;
      public string Numero;
      public string Complemento;
      public string Bairro;
      public int CodigoMunicipio;
      public string Uf;
      public string Cep;
   }

   public class tcContato
   {
      public string Telefone;
      public string Email;
   }

   public class ConsultarLoteRpsEnvio
   {
      public tcIdentificacaoPrestador Prestador;
      public string Protocolo;
   }

   public class ConsultarNfseRpsEnvio
   {
      public tcIdentificacaoRps IdentificacaoRps;
      public tcIdentificacaoPrestador Prestador;
   }

   public class ConsultarNfseFaixaEnvio
   {
      public tcIdentificacaoPrestador Prestador;
      public ConsultarNfseFaixaEnvioFaixa Faixa;
   }

   public class ConsultarNfseFaixaEnvioFaixa
   {
      public string NumeroNfseInicial;
   }

   public class CancelarNfseEnvio
   {
      public tcPedidoCancelamento Pedido;
   }

   public class tcPedidoCancelamento
   {
      public tcInfPedidoCancelamento InfPedidoCancelamento;
   }

   public class tcInfPedidoCancelamento
   {
      public tcIdentificacaoNfse IdentificacaoNfse;
   }

   public class tcIdentificacaoNfse
   {
      public string Numero;
      public tcCpfCnpj CpfCnpj;
      public string InscricaoMunicipal;
      public int CodigoMunicipio;
   }
}
