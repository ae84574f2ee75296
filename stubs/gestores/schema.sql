-- Gestores ERP database stand-in: the plainest form of the tables and columns TalneLor reads and writes.
-- Change stamps: data_in/hora_in (created), data_al/hora_al (changed), data_ex/hora_ex (deleted).

create table cad_filiais (cod_filial integer primary key, cnpj text, razao_social text, fantasia text, sit text, m2 numeric);
create table cad_filiais_compartilhar_dados (cod_filial integer, filial_comp integer, preco_diferenciado text,
    preco_servico_diferenciado text, sincronizar_custos text);
create table cad_uf (id_uf integer primary key, sigla_uf text);
create table cad_cidade (id_cidade integer primary key, cod_cidade integer, desc_cidade text, id_uf integer, cod_ibge text);
create table cad_tipo_endereco (id_tipo_end integer primary key, cod_filial integer, cod_tipo_end integer, desc_endereco text, sit text);
create table tab_tipo_telefone (id_tip_telefone integer primary key, cod_filial integer, nom_tip_tel text, sit text);
create table tab_tipo_documento (id_tip_documento integer primary key, nom_tip_doc text, sql_tip_doc text);
create table cad_situacao (id_situacao integer primary key, desc_situacao text, bloquear text);

create table cad_forma_pagamento (id_forma integer primary key, cod_forma integer, cod_filial integer, desc_forma text,
    exibir_forca_venda text, sit text, data_in date, hora_in time, data_al date, hora_al time);
create table cad_condicao_pagamento (id_condicao integer primary key, cod_condicao integer, cod_filial integer, desc_condicao text,
    parcelas integer, exibir_forca_venda text, sit text, data_in date, hora_in time, data_al date, hora_al time);
create table cad_condicao_pagamento_detalhe (id_condicao integer, parcela integer, dias integer, juros numeric, desconto numeric);
create table cad_tabela_preco (id_tabela integer primary key, cod_tabela integer, desc_tabela text, sit text, tipo text, percentual numeric);

create table pes_pessoa (id_pessoa integer primary key, cod_pessoa integer, cod_filial integer, tipo text, sit text, fun_vendedor text,
    razao_social text, fantasia text, email text, simples_nacional text, orgao_publico text, observacao text, id_situacao integer,
    foto text, resp1_nome text, resp1_estado_civil text, resp1_rg text, resp1_cpf text, resp1_endereco text, resp1_bairro text,
    resp1_cidade text, resp1_uf text, resp1_cep text, resp1_numero text, resp1_ibge text, resp1_cod_pais text,
    data_in date, hora_in time, data_al date, hora_al time, data_cadastro date, pessoa text, sistema text, use_in text, use_al text);
create table pes_documento (id_pessoa integer, id_tip_documento integer, num_doc text, id_pes_doc integer, cod_pes_doc integer,
    cod_filial integer);
create table pes_endereco (id_pes_end integer primary key, cod_pes_end integer, id_pessoa integer, cod_filial integer, id_tipo_end integer,
    endereco text, numero text, complemento text, bairro text, cidade text, uf text, cep text, ibge text, cod_pais text,
    ponto_referencia text, padrao text);
create table pes_telefone (id_tel_pes integer primary key, cod_tel_pes integer, id_pessoa integer, cod_filial integer,
    id_tip_telefone integer, num_tel text, flg_def text, observacao text);
create table pes_email (id_email integer primary key, cod_email integer, id_pessoa integer, email text, cod_filial integer);
create table pes_forma_pagamento (id_pessoa integer, id_forma integer);
create table pes_condicao_pagamento (id_pessoa integer, id_condicao integer);
create table pes_tabela_preco (id_pessoa integer, id_tabela integer);

-- Users (people with a login) and the branches each may use.
create table seg_usuarios (id_usuario integer primary key, id_pessoa integer, cod_filial integer, cod_usuario integer, login text,
    desc_usuario text, senha text, sit text);
create table seg_usuario_filial (id_usu_filial integer primary key, id_pessoa integer, cod_filial integer, cod_filial_permissao integer);
create table seg_acao (id_acao integer primary key, cod_filial integer, cod_acao integer, desc_acao text, desc_resumida text, sit text);

create table est_grupo (id_grupo integer primary key, desc_grupo text);
create table est_subgrupo (id_subgrupo integer primary key, cod_filial integer, desc_subgrupo text, id_grupo integer);
create table est_departamento (id_departamento integer primary key, cod_filial integer, desc_departamento text, id_subgrupo integer);
create table est_familia (id_familia integer primary key, cod_filial integer, cod_familia integer, desc_familia text);
create table est_secao (id_secao integer primary key, cod_filial integer, cod_secao integer, desc_secao text);
create table est_colecao (id_colecao integer primary key, cod_filial integer, cod_colecao integer, desc_colecao text);
create table est_segmento (id_segmento integer primary key, cod_filial integer, cod_segmento integer, desc_segmento text);
create table cad_montadora (id_montadora integer primary key, cod_montadora integer, desc_montadora text);
create table cad_unidade (id_unidade integer primary key, desc_un text, sigla_un text);
create table est_tipo_produto (id_tipo_produto integer primary key, cod_tipo_produto integer, desc_tipo_produto text);

create table est_produto (id_produto integer primary key, cod_produto integer, cod_filial integer, desc_produto text, desc_pdv text,
    cod_barra text, id_unidade integer, preco_venda numeric, fracao_qtde text, inativo text, sit text, exibir_forca_venda text,
    id_tipo_produto integer, id_grupo integer, id_subgrupo integer, id_departamento integer, id_familia integer, id_secao integer,
    id_colecao integer, id_segmento integer, id_montadora integer, data_in date, hora_in time, data_al date, hora_al time);
create table est_produto_preco (id_produto integer, cod_filial integer, preco_venda numeric, preco_custo numeric,
    preco_custo_medio numeric, custo_contabil numeric, preco_compra numeric, data_in date, hora_in time, data_al date, hora_al time,
    id_pr_preco serial, cod_pr_preco integer, preco_venda_anterior numeric, data_al_venda date);
create table est_produto_mult_unid (id_mult integer primary key, id_produto integer, cod_filial integer, cod_barra text,
    embalagem numeric, preco_venda numeric, preco_pacote numeric, descricao_etiqueta text, inativo text,
    data_in date, hora_in time, data_al date, hora_al time);
create table est_produto_foto (id_produto integer, foto text, padrao text, data_in date, hora_in time, data_al date, hora_al time);
create table cad_tabela_preco_produto (id_tabela integer, id_produto integer, preco_tabela numeric,
    data_in date, hora_in time, data_al date, hora_al time);
create table import_produto (id_pessoa integer, id_produto integer, codfornecedor text, fracao numeric, sit text);
create table est_local_estoque (id_local integer primary key);
create table tab_configuracao (cod_filial integer, id_local integer);
create table tab_versao (versao text, data_atualizacao timestamp);
create table est_estoque (cod_estoque integer, cod_filial integer, id_produto integer, id_local integer, saldo_atual numeric,
    data_in date, hora_in time, data_al date, hora_al time);
create table est_movimentacao (cod_filial integer, id_produto integer, data date, tipo text, quantidade numeric);

create table mv_pedido_venda_situacao (id_ped_vend_sit integer, cod_filial integer, fechado text, cancelado text, desc_sit_ped text);
create table mv_pedido_venda (id_ped_venda integer primary key, cod_ped_venda integer, cod_filial integer, id_pessoa integer,
    id_vendedor integer, id_tabela integer, data date, subtotal numeric, desconto numeric, acrescimo numeric, total numeric,
    desconto_p numeric, acrescimo_p numeric, desconto_itens numeric, acrescimo_itens numeric, frete numeric, seguro numeric,
    outras_despesas numeric, observacao text, id_forma integer, id_condicao integer, parcelas integer, tipo text, bonificacao text,
    xped text, id_ped_vend_sit integer, sit text, data_in date, hora_in time, data_al date, hora_al time);
create table mv_pedido_venda_produto (id_ped_item integer primary key, id_ped_venda integer, id_produto integer, quantidade numeric,
    preco_unitario numeric, valor_unitario numeric, desconto numeric, desconto_p numeric, acrescimo numeric, acrescimo_p numeric,
    total numeric, item integer);

create table cx_caixa (id_caixa integer, cod_filial integer, desc_caixa text);
create table fis_tipo_operacao (id_operacao integer, cod_filial integer, desc_operacao text, bonificacao text);
create table mv_venda (id_venda integer primary key, cod_filial integer, id_caixa integer, id_vendedor integer, id_pessoa integer,
    id_operacao integer, data date, hora time, subtotal numeric, desconto numeric, acrescimo numeric, total numeric,
    situacao integer, numero integer, modelo text, serie text, cfop integer, chave_cfe text);
create table mv_venda_produto (id_vd_prod integer primary key, id_venda integer, cod_filial integer, id_produto integer, item integer,
    situacao integer, quantidade numeric, valor_unitario numeric, desconto numeric, acrescimo numeric, total numeric,
    p_custo numeric, p_venda numeric, hora time, id_vendedor integer);
create table mv_venda_pagamento (id_vd_pgto integer primary key, id_venda integer, cod_filial integer, id_forma integer, valor numeric);

create table mv_nota_saida (id_nota_saida integer primary key, cod_filial integer, numero integer, tipo_nota text, modelo text,
    serie text, data_emissao date, data_saida date, hora_saida time, cfop integer, chave text, tot_total_nota numeric,
    situacao_xml integer, ind_oper text, id_forma integer, id_pessoa integer, id_vendedor integer,
    data_in date, hora_in time, data_al date, hora_al time);
create table mv_nota_saida_itens (id_ns_itens integer primary key, id_nota_saida integer, cod_filial integer, id_produto integer,
    item integer, quantidade numeric, valor_unitario numeric, subtotal numeric, desconto numeric, valor_total numeric,
    p_custo numeric, preco_custo numeric, preco_custo_medio numeric, data_in date, hora_in time, data_al date, hora_al time);
create table mv_nota_entrada (id_nota_ent integer primary key, cod_filial integer, cod_nota_ent integer, numero integer, modelo text,
    serie text, data_emissao date, data_lancamento date, cfop integer, id_operacao integer, total_prod numeric, total_nota numeric,
    desconto numeric, frete numeric, seguro numeric, outras_despesas numeric, ipi numeric, sit text, data_ex date,
    data_in date, hora_in time, data_al date, hora_al time);

-- Payables and receivables.
create table ctp_documento (id_pagar integer primary key, cod_filial integer, cod_pagar integer, id_pessoa integer, id_portador integer,
    id_documento integer, id_pl_conta integer, id_nota_ent integer, data_emissao date, data_vencimento date, data_prorrogacao date,
    parcela integer, nr_documento text, nota_fiscal text, valor_original numeric, valor_pago numeric, valor_pagar numeric,
    ch_desconto text, tipo_desconto text, desconto numeric, ch_multa text, tipo_multa text, multa numeric, ch_juros text,
    tipo_juros text, juros numeric, historico text, sit_doc integer, situacao integer, data_competencia date, data_pagamento date,
    sistema text, sit text);
create table crb_documento (id_receber integer primary key, cod_filial integer, cod_receber integer, id_pessoa integer,
    id_portador integer, id_documento integer, id_pl_conta integer, id_venda integer, data_emissao date, data_vencimento date,
    data_prorrogacao date, parcela integer, documento text, valor_original numeric, valor_pago numeric, valor_juros numeric,
    valor_desconto numeric, valor_multa numeric, nosso_numero text, situacao integer, ok text, sistema text, sit text,
    data_in date, hora_in time, use_in text, data_al date, hora_al time, use_al text, data_ex date, hora_ex time, use_ex text,
    data_pagamento date, id_vendedor integer, tipo text, valor_pagar numeric, id_conta_corrente integer, obs text);

-- Promotions.
create table est_promocao (id_pro integer primary key, cod_pro integer, cod_filial integer, sem_validade text, data_inicial date,
    data_final date, qtde_maxima numeric, desc_promocao text, tipo_promocao text, desconto_per numeric, desconto_val numeric,
    acumular_qtde text, inativar_promocao text, qtde_minima numeric, limite_vezes_cupom integer, autor text,
    id_prom_scanntech integer, preco_fixo text, clube_desconto text, catalogo_digital text, exibir_pdv text, sit text, sistema text,
    data_in date, hora_in time, use_in text, data_al date, hora_al time, use_al text, data_ex date, hora_ex time, use_ex text, log text);
create table est_promocao_produtos (id_prom_prod integer primary key, cod_prom_prod integer, id_pro integer, cod_filial integer,
    id_produto integer, preco_promocao numeric, quantidade_minima numeric, quantidade_venda numeric, id_mult integer);
create table est_promocao_filiais (id_fl_pro integer primary key, cod_fl_pro integer, id_pro integer, cod_filial integer,
    cod_filial_pro integer, ativo text);

-- Last code handed out per table and branch (the upward sync takes the next one).
create table seg_tabela (tabela text, cod_filial integer, seq integer);
