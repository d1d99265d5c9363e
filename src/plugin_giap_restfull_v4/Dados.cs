/*
 * Holds plain data classes shaped for XmlSerializer, which together form one batch message: the
 * root holds a batch, the batch holds a list of records, and each record holds an identification,
 * a service with its values, and a customer with an id, address and contact. A caller builds the
 * tree from the top down, sets properties, and hands the root to the serializer, which turns
 * property names into element names unless an attribute overrides them. There is no shared state
 * and no required call order. The only logic is the two conditional-serialization methods on
 * CpfCnpj.
 */
namespace plugin_giap_restfull_v4
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;


    /// <summary>
    /// The attribute fixes the document's root element name, so renaming this class does not change
    /// the XML. No namespace is given, so the elements are written without one.
    /// </summary>
    [XmlRootAttribute("EnviarLoteRpsEnvio")]
    public class EnviarLoteRpsEnvio
    {
        private LoteRps loteRps;

        public LoteRps LoteRps
        {
            get
            {
                return loteRps;
            }
            set
            {
                loteRps = value;
            }
        }
    }

    /// <summary>
    /// Carries the batch header plus its records. Nothing here ties QuantidadeRps or the CNPJ to
    /// the contents of ListaRps, so the caller must keep them consistent.
    /// </summary>
    public class LoteRps
    {
        private int numeroLote;
        private string cnpj;
        private string inscricaoMunicipal;
        private int quantidadeRps;

        private ListaRps listaRps;



        public int NumeroLote
        {
            get
            {
                return numeroLote;
            }
            set
            {
                numeroLote = value;
            }
        }

        public string Cnpj
        {
            get
            {
                return cnpj;
            }
            set
            {
                cnpj = value;
            }
        }

        public string InscricaoMunicipal
        {
            get
            {
                return inscricaoMunicipal;
            }
            set
            {
                inscricaoMunicipal = value;
            }
        }

        /// <summary>
        /// Stored as given and never computed from ListaRps.Rps.Count, so a batch of 3 records sent
        /// with this left at 0 serializes as 0.
        /// </summary>
        public int QuantidadeRps
        {
            get
            {
                return quantidadeRps;
            }
            set
            {
                quantidadeRps = value;
            }
        }

        /// <summary>
        /// A null list is left out of the XML, because the serializer skips null reference
        /// properties; a ListaRps with an empty or null Rps list gives an empty ListaRps element.
        /// </summary>
        public ListaRps ListaRps
        {
            get
            {
                return listaRps;
            }
            set
            {
                listaRps = value;
            }
        }

    }



    /// <summary>
    /// Sits between LoteRps and its records only to produce the ListaRps wrapper element.
    /// </summary>
    public class ListaRps
    {

        private List<Rps> rps;

        /// <summary>
        /// Without this attribute the serializer would nest items as Rps inside an Rps wrapper;
        /// with it, each list item is written as a repeated Rps element directly under ListaRps.
        /// For example, two items give two sibling Rps elements.
        /// </summary>
        [XmlElementAttribute("Rps")]
        public List<Rps> Rps
        {
            get
            {
                return rps;
            }
            set
            {
                rps = value;
            }
        }


    }

    /// <summary>
    /// Each list entry wraps exactly one InfRps. A null InfRps yields an empty Rps element.
    /// </summary>
    public class Rps
    {
        private InfRps infRps;

        public InfRps InfRps
        {
            get
            {
                return infRps;
            }
            set
            {
                infRps = value;
            }
        }
    }

    /// <summary>
    /// Holds the data of one record. Element order in the output follows the serializer's member
    /// order, which no Order attribute fixes here, so moving these properties around can change the
    /// XML sequence.
    /// </summary>
    public class InfRps
    {

        private IdentificacaoRps identificacaoRps;
        private DateTime dataEmissao;
        private int naturezaOperacao;
        private int optanteSimplesNacional;
        private int incentivadorCultural;
        private int status;

        private Servico servico;
        private Tomador tomador;
     
        public IdentificacaoRps IdentificacaoRps
        {
            get
            {
                return identificacaoRps;
            }
            set
            {
                identificacaoRps = value;
            }
        }

        /// <summary>
        /// DateTime is written in the serializer's xs:dateTime form, and the value's Kind decides
        /// whether an offset or Z is appended, so the caller should set the Kind it expects.
        /// </summary>
        public DateTime DataEmissao
        {
            get
            {
                return dataEmissao;
            }
            set
            {
                dataEmissao = value;
            }
        }

        /// <summary>
        /// These int codes have no ShouldSerialize method or default handling, so they are always
        /// emitted, and an unset field goes out as 0.
        /// </summary>
        public int NaturezaOperacao
        {
            get
            {
                return naturezaOperacao;
            }
            set
            {
                naturezaOperacao = value;
            }
        }

        public int OptanteSimplesNacional
        {
            get
            {
                return optanteSimplesNacional;
            }
            set
            {
                optanteSimplesNacional = value;
            }
        }

        public int IncentivadorCultural
        {
            get
            {
                return incentivadorCultural;
            }
            set
            {
                incentivadorCultural = value;
            }
        }

  
        public int Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }

        public Servico Servico
        {
            get
            {
                return servico;
            }
            set
            {
                servico = value;
            }
        }

        public Tomador Tomador
        {
            get
            {
                return tomador;
            }
            set
            {
                tomador = value;
            }
        }

       
    }

    /// <summary>
    /// Only the record number is carried; like the other ints it serializes as 0 when not assigned.
    /// </summary>
    public class IdentificacaoRps
    {
        private int numero;

       
        public int Numero
        {
            get
            {
                return numero;
            }
            set
            {
                numero = value;
            }
        }

      
    }

    /// <summary>
    /// Describes the service of one record; the Valores object is written as a nested element
    /// before the code strings.
    /// </summary>
    public class Servico
    {
        private Valores valores;
        private string itemListaServico;
        private string codigoTributacaoMunicipio;
        private string discriminacao;
        private int codigoMunicipio;

        
        public Valores Valores
        {
            get
            {
                return valores;
            }
            set
            {
                valores = value;
            }
        }

        public string ItemListaServico
        {
            get
            {
                return itemListaServico;
            }
            set
            {
                itemListaServico = value;
            }
        }

        public string CodigoTributacaoMunicipio
        {
            get
            {
                return codigoTributacaoMunicipio;
            }
            set
            {
                codigoTributacaoMunicipio = value;
            }
        }

        public string Discriminacao
        {
            get
            {
                return discriminacao;
            }
            set
            {
                discriminacao = value;
            }
        }

        /// <summary>
        /// This municipality code is an int, so leading zeros are not kept and an unset value is
        /// written as 0.
        /// </summary>
        public int CodigoMunicipio
        {
            get
            {
                return codigoMunicipio;
            }
            set
            {
                codigoMunicipio = value;
            }
        }

     
    }

    /// <summary>
    /// Holds the monetary amounts of one record. Decimals are written with invariant culture and
    /// keep their scale, so 1500m is written as 1500 and 1500.00m as 1500.00. Nothing here computes
    /// ValorIss from Aliquota and ValorServicos; every amount is taken as set.
    /// </summary>
    public class Valores
    {
        private decimal valorServicos;
        private decimal valorDeducoes;
        private decimal valorPis;
        private decimal valorCofins;
        private decimal valorInss;
        private decimal valorIr;
        private decimal valorCsll;
        private int issRetido;
        private decimal valorIss;
        private decimal aliquota;
        
        public decimal ValorServicos
        {
            get
            {
                return valorServicos;
            }
            set
            {
                valorServicos = value;
            }
        }

        public decimal ValorDeducoes
        {
            get
            {
                return valorDeducoes;
            }
            set
            {
                valorDeducoes = value;
            }
        }

        public decimal ValorPis
        {
            get
            {
                return valorPis;
            }
            set
            {
                valorPis = value;
            }
        }

        public decimal ValorCofins
        {
            get
            {
                return valorCofins;
            }
            set
            {
                valorCofins = value;
            }
        }
        
        public decimal ValorInss
        {
            get
            {
                return valorInss;
            }
            set
            {
                valorInss = value;
            }
        }
        
        public decimal ValorIr
        {
            get
            {
                return valorIr;
            }
            set
            {
                valorIr = value;
            }
        }

        public decimal ValorCsll
        {
            get
            {
                return valorCsll;
            }
            set
            {
                valorCsll = value;
            }
        }

        /// <summary>
        /// Kept as an int flag, so whatever integer the caller sets is written unchanged, with 0
        /// when unset.
        /// </summary>
        public int IssRetido
        {
            get
            {
                return issRetido;
            }
            set
            {
                issRetido = value;
            }
        }

        public decimal ValorIss
        {
            get
            {
                return valorIss;
            }
            set
            {
                valorIss = value;
            }
        }

        public decimal Aliquota
        {
            get
            {
                return aliquota;
            }
            set
            {
                aliquota = value;
            }
        }

    }

    /// <summary>
    /// Customer block of a record; each nested object is omitted from the XML when left null.
    /// </summary>
    public class Tomador
    {
        private IdentificacaoTomador identificacaoTomador;
        private string razaoSocial;
       

        private Endereco endereco;
        private Contato contato;
        
        public IdentificacaoTomador IdentificacaoTomador
        {
            get
            {
                return identificacaoTomador;
            }
            set
            {
                identificacaoTomador = value;
            }
        }

        public string RazaoSocial
        {
            get
            {
                return razaoSocial;
            }
            set
            {
                razaoSocial = value;
            }
        }

        /// <summary>
        /// Produces an Endereco element for the address block; its street line is also named
        /// Endereco (see Logradouro), giving an Endereco nested inside an Endereco.
        /// </summary>
        public Endereco Endereco
        {
            get
            {
                return endereco;
            }
            set
            {
                endereco = value;
            }
        }

        public Contato Contato
        {
            get
            {
                return contato;
            }
            set
            {
                contato = value;
            }
        }

    }

    /// <summary>
    /// Exists only to add the IdentificacaoTomador wrapper around CpfCnpj.
    /// </summary>
    public class IdentificacaoTomador
    {
        private CpfCnpj cpfCnpj;

        public CpfCnpj CpfCnpj
        {
            get
            {
                return cpfCnpj;
            }
            set
            {
                cpfCnpj = value;
            }
        }

       
    }

    /// <summary>
    /// Meant to hold either a CPF or a CNPJ. Both are strings, so leading zeros are kept as given.
    /// </summary>
    public class CpfCnpj
    {
        private string cpf;
        private string cnpj;

        /// <summary>
        /// The explicit element names match the property names, so the XML stays the same even if
        /// the properties are renamed.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Cpf")]
        public string Cpf
        {
            get
            {
                return cpf;
            }
            set
            {
                cpf = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Cnpj")]
        public string Cnpj
        {
            get
            {
                return cnpj;
            }
            set
            {
                cnpj = value;
            }
        }

        /// <summary>
        /// The serializer calls ShouldSerializeCpf by name before writing Cpf. Returning false for
        /// null or empty leaves the element out instead of emitting an empty Cpf. For example, Cpf
        /// "" and Cnpj set gives only a Cnpj element.
        /// </summary>
        public bool ShouldSerializeCpf()
        {
            return !String.IsNullOrEmpty(Cpf);
        }

        /// <summary>
        /// Same rule for Cnpj. If both values are set, both elements are written; if neither is,
        /// CpfCnpj serializes empty.
        /// </summary>
        public bool ShouldSerializeCnpj()
        {
            return !String.IsNullOrEmpty(Cnpj);
        }
    }

    /// <summary>
    /// Address of the customer. Unlike CpfCnpj, the empty strings here are still written as empty
    /// elements.
    /// </summary>
    public class Endereco
    {
        private string logradouro;
        private string numero;
        private string bairro;
        private int codigoMunicipio;
        private string uf;
        private string cep;

        /// <summary>
        /// The attribute renames the street property's element to Endereco, so the serialized name
        /// does not follow the property name.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Endereco")]
        public string Logradouro
        {
            get
            {
                return logradouro;
            }
            set
            {
                logradouro = value;
            }
        }

        public string Numero
        {
            get
            {
                return numero;
            }
            set
            {
                numero = value;
            }
        }

        public string Bairro
        {
            get
            {
                return bairro;
            }
            set
            {
                bairro = value;
            }
        }

        /// <summary>
        /// Int like Servico.CodigoMunicipio, so it is written as 0 when unset and drops leading
        /// zeros.
        /// </summary>
        public int CodigoMunicipio
        {
            get
            {
                return codigoMunicipio;
            }
            set
            {
                codigoMunicipio = value;
            }
        }

        public string Uf
        {
            get
            {
                return uf;
            }
            set
            {
                uf = value;
            }
        }

        public string Cep
        {
            get
            {
                return cep;
            }
            set
            {
                cep = value;
            }
        }
    }

    /// <summary>
    /// Contact details; a null Telefone or Email is left out of the XML, while an empty string is
    /// written as an empty element.
    /// </summary>
    public class Contato
    {
        private string telefone;
        private string email;

        public string Telefone
        {
            get
            {
                return telefone;
            }
            set
            {
                telefone = value;
            }
        }

        public string Email
        {
            get
            {
                return email;
            }
            set
            {
                email = value;
            }
        }

     
    }
}
