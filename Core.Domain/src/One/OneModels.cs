namespace Core.Domain.One;

/// <summary>
/// Sub-rede do endpoint combinado autenticado, agrupada com a matriz para
/// montar roteamento, login e CNPJ sem perguntar isso ao navegador.
/// </summary>
public sealed record OneLicensedStore
{
    /// <summary>Grupo economico dono da licenca operacional.</summary>
    public int BusinessGroupId { get; init; }

    /// <summary>Nome de exibicao do grupo economico dono da licenca operacional.</summary>
    public string BusinessGroupName { get; init; } = string.Empty;

    /// <summary>Loja operacional licenciada no grupo economico.</summary>
    public int StoreId { get; init; }

    /// <summary>Nome de exibicao da loja operacional licenciada.</summary>
    public string StoreName { get; init; } = string.Empty;

    /// <summary>CNPJ da loja, usado para montar login e separar a matriz de filiais.</summary>
    public string Cnpj { get; init; } = string.Empty;

    /// <summary>Status normalizado da licenca/loja no endpoint combinado (active/inactive).</summary>
    public string Status { get; init; } = string.Empty;
}

/// <summary>
/// Contexto de permissoes e contingencias do ERP resolvido contra a licenca
/// atual. 1:1 com um processamento; ler uma unica vez por fluxo que precisa
/// gravar, e reaproveitar o mesmo snapshot na exportacao local.
/// </summary>
public sealed record OneErpContext
{
    // Colaborador de fornecedor da plataforma (superadmin/suporte): roda o
    // ERP com a loja de origem da requisicao e nao consome licenca.
    public bool IsStaff { get; init; }

    // True em gestores multigrupo (Diretoria, Suporte) sem tenant operacional
    // selecionado. O taskbar ERP pode retornar essa resposta 200 com
    // restricted_access, licensed_store=null, licenses=[] e gestores_user=null.
    public bool RequiresTenantSelection { get; init; }

    // False em state restricted_access, logado em grupo sem licenca, ou quando
    // o ERP nao pode expor login tenant-specific do gestor. Significa que Auth
    // autentica, mas o plugin nao deve carregar comandos/regras operacionais.
    public bool OperationalAccessAllowed { get; init; } = true;

    /// <summary>
    /// Empty by default, so an empty message carries no meaning on its own; read it together with
    /// OperationalAccessAllowed and RequiresTenantSelection.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    // Tenant operacional desta resposta do ERP. Autenticacoes que ainda exigem
    // escolha explicita mantem Tenant:Id vazio ate o usuario selecionar e reemitir
    // o task com esse header.
    public string TenantId { get; init; } = string.Empty;

    /// <summary>
    /// Null is distinct from zero: a context that still requires tenant selection can carry no
    /// business group, so check HasValue before using the id.
    /// </summary>
    public int? BusinessGroupId { get; init; }
    public string BusinessGroupName { get; init; } = string.Empty;
    /// <summary>
    /// Empty until a principal store is known; callers building a login from it must handle the
    /// empty default rather than assume a CNPJ.
    /// </summary>
    public string PrincipalCnpj { get; init; } = string.Empty;

    /// <summary>
    /// Null when no licensed store was resolved, which includes the tenant-selection response whose
    /// licensed store is null.
    /// </summary>
    public int? StoreId { get; init; }
    /// <summary>
    /// Role text is only carried here; no access decision in this record reads it.
    /// </summary>
    public string BusinessGroupUserRole { get; init; } = string.Empty;
    /// <summary>
    /// Kept as the raw string from the ERP with an empty default, so comparisons must tolerate an
    /// empty value.
    /// </summary>
    public string LicenseStatus { get; init; } = string.Empty;

    /// <summary>
    /// Slugs de permissoes retornados pelo novo login, como acl:carregar_comandos.
    /// Nao usamos esse campo para bloquear a escrita nesta fase: ele existe para
    /// diagnostico e futura normalizacao quando o ERP finalizar a politica.
    /// </summary>
    public IReadOnlyList<string> Permissions { get; init; } = [];

    /// <summary>
    /// IDs brutos de lojas autorizadas retornados pelo ERP em authorizedStoreIds.
    /// Fica para diagnostico; authorizedStores carrega os metadados completos.
    /// </summary>
    public IReadOnlyList<int> AuthorizedStoreIds { get; init; } = [];

    /// <summary>
    /// Lojas autorizadas pelo ERP, incluindo licensedStoreId no mesmo formato
    /// completo retornado em authorizedStores. Shadow server-side: a UI nunca
    /// seleciona tenant, nem envia StoreId.
    /// </summary>
    public IReadOnlyList<OneAuthorizedStore> AuthorizedStores { get; init; } = [];

    /// <summary>
    /// Empresas autorizadas no contrato licensed-stores, sempre derivadas do
    /// mesmo AuthorizedContext usado por stores/operacao.
    /// </summary>
    public IReadOnlyList<OneAuthorizedCompany> AuthorizedCompanies { get; init; } = [];

    /// <summary>Same-brand tenants available to province directors for shadow server-side selection.</summary>
    public IReadOnlyList<OneAvailableTenant> AvailableTenants { get; init; } = [];

    /// <summary>
    /// Metadados de vinculo do gestor retornados pelo taskbar ERP. Sao snapshot
    /// diagnostico/futuro do contrato; nao sao escritos neste MVP e nao sao
    /// autorizacao sozinhos.
    /// </summary>
    public int? GestoresUserId { get; init; }
    /// <summary>
    /// IdUsuarioGestores and GestoresUserId are separate nullable fields with nothing here linking
    /// them, so null in one says nothing about the other.
    /// </summary>
    public int? IdUsuarioGestores { get; init; }
    public int? GestoresPersonId { get; init; }
    public int? IdPessoaGestores { get; init; }
    /// <summary>
    /// Empty when the ERP does not expose a tenant-specific login, the same case in which
    /// OperationalAccessAllowed is false.
    /// </summary>
    public string GestoresLogin { get; init; } = string.Empty;
    public string GestoresDisplayName { get; init; } = string.Empty;
}

/// <summary>
/// Loja autorizada no ERP. Guarda os metadados que o taskbar envia hoje
/// (id/nome apenas para ACL) e, em contratos diagnosticos, campos extras como
/// CNPJ principal e tipo de unidade; leitura/sugestao usa esses dados, mas
/// nenhum caminho de escrita deve depender do tenant autorizado.
/// </summary>
public sealed record OneAuthorizedStore
{
    /// <summary>
    /// Matches an entry of AuthorizedStoreIds in the parent context; both lists are kept, so a
    /// mismatch between them is possible and not reconciled here.
    /// </summary>
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string LegalName { get; init; } = string.Empty;
    /// <summary>
    /// Null when the contract sends only id and name for ACL.
    /// </summary>
    public int? CompanyId { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string Uf { get; init; } = string.Empty;
    public string TaxRegime { get; init; } = string.Empty;
    public string UnitType { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to false, so a store from a contract without this field is never treated as the
    /// principal.
    /// </summary>
    public bool IsPrincipal { get; init; }
}
