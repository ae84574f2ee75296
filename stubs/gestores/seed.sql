-- A small Gestores for tries: branches 1 and 2 are active and 2 takes its catalog from 1; 3 is inactive.
-- Dates are relative to today so every window of the syncs holds them.

insert into cad_filiais values
    (1, '11.222.333/0001-81', 'Loja Centro Ltda', 'Centro', 'A', 120),
    (2, '11222333000262', 'Loja Bairro Ltda', 'Bairro', 'A', 80),
    (3, '11222333000343', 'Loja Fechada Ltda', 'Fechada', 'I', 50);
insert into cad_filiais_compartilhar_dados values (1, 2, 'S', 'N', 'N');

insert into cad_uf values (1, 'SP');
insert into cad_cidade values (1, 1, 'Campinas', 1, '3509502'), (2, 2, 'Sorocaba', 1, '3552205');
insert into cad_tipo_endereco values (1, 1, 1, 'Residencial', 'A'), (2, 1, 2, 'Entrega', 'A');
insert into tab_tipo_telefone values (1, 1, 'Fixo', 'A'), (2, 1, 'Celular', 'A');
insert into tab_tipo_documento values (1, 'CPF', 'CPF'), (2, 'CNPJ', 'CNPJ');
insert into cad_situacao values (1, 'Liberado', 'N'), (2, 'NADA CONSTA', 'N');

insert into cad_forma_pagamento values
    (1, 1, 1, 'Dinheiro', 'S', 'A', current_date - 10, '08:00', null, null),
    (2, 2, 1, 'Cartao', 'S', 'A', current_date - 10, '08:00', null, null),
    (3, 3, 1, 'Pix', null, 'A', current_date - 5, '08:00', null, null);
insert into cad_condicao_pagamento values (1, 1, 1, '30/60', 2, 'S', 'A', current_date - 10, '08:00', null, null);
insert into cad_condicao_pagamento_detalhe values (1, 1, 30, 0, 0), (1, 2, 60, 0, 0);
insert into cad_tabela_preco values (1, 1, 'Atacado', 'A', 'D', 5);

insert into pes_pessoa (id_pessoa, cod_pessoa, cod_filial, tipo, sit, fun_vendedor, razao_social, fantasia, email, id_situacao,
    foto, resp1_nome, resp1_cpf, data_in, hora_in) values
    (1, 1, 1, 'C', 'A', 'N', 'Maria Souza', 'Maria', 'maria@exemplo.com', 1, '\x4142', 'Jose Souza', '12345678909', current_date - 10, '08:00'),
    (2, 2, 1, 'C', 'A', 'N', 'Mercado Bom Preco Ltda', 'Bom Preco', null, 1, null, null, null, current_date - 5, '08:00'),
    (3, 3, 1, 'C', 'I', 'N', 'Cliente Inativo', null, null, 1, null, null, null, current_date - 10, '08:00'),
    (20, 20, 1, 'V', 'A', 'S', 'Ana Vendedora', 'Ana', 'ana@exemplo.com', null, null, null, null, current_date - 10, '08:00'),
    (21, 21, 2, 'V', 'A', 'S', 'Bruno Vendedor', 'Bruno', 'bruno@exemplo.com', null, null, null, null, current_date - 10, '08:00'),
    (30, 30, 1, 'F', 'A', 'N', 'Distribuidora Norte Ltda', 'Norte', 'norte@exemplo.com', null, null, null, null, current_date - 10, '08:00');
insert into pes_documento values (1, 1, '123.456.789-09'), (2, 2, '11.444.777/0001-61'), (30, 2, '22.333.444/0001-55');
insert into pes_endereco values
    (1, 1, 1, 1, 1, 'Rua A', '10', null, 'Centro', 'Campinas', 'SP', '13010-000', '3509502', '1058', null, 'S'),
    (2, 1, 2, 1, 2, 'Av B', '200', 'Sala 3', 'Jardim', 'Sorocaba', 'SP', '18010-000', '3552205', '1058', null, 'S');
insert into pes_telefone values (1, 1, 1, 1, 2, '(19) 99999-0001', 'S', null), (2, 1, 2, 1, 1, '(15) 3333-0002', 'S', null);
insert into pes_email values (1, 1, 1, 'maria@exemplo.com'), (2, 1, 2, 'compras@bompreco.com');
insert into pes_forma_pagamento values (1, 1), (2, 2);
insert into pes_condicao_pagamento values (2, 1);
insert into pes_tabela_preco values (2, 1);

insert into seg_usuarios values (1, 20, 1, 1, 'ana', null, '1234', 'A'), (2, 21, 2, 2, 'bruno', 'Bruno', 'abcd', 'A');
insert into seg_usuario_filial values (1, 20, 1, 1), (2, 20, 1, 2), (3, 21, 2, 2);
insert into seg_acao values (1, 1, 1, 'Vender', 'VND', 'A');

insert into est_grupo values (1, 'Bebidas');
insert into est_subgrupo values (1, 1, 'Refrigerantes', 1);
insert into est_departamento values (1, 1, 'Mercearia', 1);
insert into est_familia values (1, 1, 1, 'Colas');
insert into est_secao values (1, 1, 1, 'Gelados');
insert into est_colecao values (1, 1, 1, 'Verao');
insert into est_segmento values (1, 1, 1, 'Varejo');
insert into cad_montadora values (1, 1, 'Nenhuma');
insert into cad_unidade values (1, 'Unidade', 'UN'), (2, 'Caixa', 'CX');
insert into est_tipo_produto values (1, 0, 'Mercadoria');

insert into est_produto (id_produto, cod_produto, cod_filial, desc_produto, desc_pdv, cod_barra, id_unidade, preco_venda, fracao_qtde,
    inativo, sit, exibir_forca_venda, id_tipo_produto, id_grupo, id_subgrupo, id_departamento, id_familia, id_secao, id_colecao,
    id_segmento, id_montadora, data_in, hora_in) values
    (11, 11, 1, 'Refrigerante Cola 2L', 'COLA 2L', '7890000000011', 1, 9.90, 'N', 'N', 'A', 'S', 1, 1, 1, 1, 1, 1, 1, 1, 1, current_date - 10, '08:00'),
    (12, 12, 1, 'Agua Mineral 500ml', 'AGUA 500', '7890000000012', 1, 2.50, 'N', 'N', 'A', 'S', 1, 1, 1, 1, 1, 1, 1, 1, 1, current_date - 10, '08:00'),
    (13, 13, 1, 'Suco Uva 1L', 'SUCO UVA', '7890000000013', 1, 7.00, 'N', 'N', 'A', 'S', 1, 1, 1, 1, 1, 1, 1, 1, 1, current_date - 5, '08:00'),
    (14, 14, 1, 'Produto Fora de Linha', 'FORA', null, 1, 1.00, 'N', 'N', 'A', 'N', 1, 1, 1, 1, 1, 1, 1, 1, 1, current_date - 10, '08:00');
insert into est_produto_preco (id_produto, cod_filial, preco_venda, preco_custo, preco_custo_medio, custo_contabil, preco_compra, data_in, hora_in) values
    (11, 1, 9.90, 5.00, 5.10, 5.00, 4.80, current_date - 10, '08:00'), (12, 1, 2.50, 1.00, 1.00, 1.00, 0.90, current_date - 10, '08:00'),
    (13, 1, 7.00, 3.50, 3.50, 3.50, 3.20, current_date - 10, '08:00'), (11, 2, 10.50, 5.00, 5.10, 5.00, 4.80, current_date - 10, '08:00'),
    (12, 2, 2.70, 1.00, 1.00, 1.00, 0.90, current_date - 10, '08:00');
insert into est_produto_mult_unid (id_mult, id_produto, cod_filial, cod_barra, embalagem, preco_venda, preco_pacote, descricao_etiqueta, inativo, data_in, hora_in)
    values (1, 12, 1, '17890000000012', 12, 2.30, 27.60, 'AGUA CX12', 'N', current_date - 10, '08:00');
insert into est_produto_foto (id_produto, foto, padrao, data_in, hora_in) values (11, '\x89504e47', 'S', current_date - 10, '08:00');
insert into cad_tabela_preco_produto (id_tabela, id_produto, preco_tabela, data_in, hora_in) values (1, 11, 9.40, current_date - 10, '08:00');
insert into import_produto values (30, 11, 'NT-011', 1, 'A');
insert into est_local_estoque values (1);
insert into tab_configuracao values (1, 1), (2, 1);
insert into tab_versao values ('2023.4.1', now() - interval '90 days'), ('2024.2.0', now() - interval '10 days');
insert into est_estoque (cod_estoque, cod_filial, id_produto, id_local, saldo_atual, data_in, hora_in) values
    (1, 1, 11, 1, 40, current_date - 10, '08:00'), (2, 1, 12, 1, 120, current_date - 10, '08:00'), (1, 2, 11, 1, 15, current_date - 10, '08:00');
insert into est_movimentacao values (1, 11, current_date - 20, 'E', 50), (1, 11, current_date - 2, 'S', 10);

insert into mv_pedido_venda_situacao values (1, 1, 'N', 'N', 'Aberto');
insert into mv_pedido_venda (id_ped_venda, cod_ped_venda, cod_filial, id_pessoa, id_vendedor, id_tabela, data, subtotal, desconto, acrescimo, total,
    id_forma, id_condicao, parcelas, tipo, bonificacao, id_ped_vend_sit, sit, data_in, hora_in) values
    (501, 501, 1, 2, 20, 1, current_date - 1, 47.40, 0, 0, 47.40, 2, 1, 2, 'V', 'N', 1, 'A', current_date - 1, '10:00');
insert into mv_pedido_venda_produto (id_ped_item, id_ped_venda, id_produto, quantidade, preco_unitario, valor_unitario, desconto, total, item) values
    (1, 501, 11, 4, 9.90, 9.40, 0, 37.60, 1), (2, 501, 12, 4, 2.50, 2.45, 0, 9.80, 2);

insert into cx_caixa values (1, 1, 'Caixa 1'), (1, 2, 'Caixa 1');
insert into fis_tipo_operacao values (1, 1, 'Venda', 'N'), (1, 2, 'Venda', 'N'), (2, 1, 'Compra', 'N');
insert into mv_venda values
    (101, 1, 1, 20, 1, 1, current_date - 2, '10:15:30', 12.40, 0, 0, 12.40, 1, 1001, '65', '1', 5102, null),
    (102, 1, 1, 20, 2, 1, current_date - 2, '14:22:45', 9.90, 0, 0, 9.90, 1, 1002, '65', '1', 5102, null),
    (103, 1, 1, 20, null, 1, current_date - 1, '09:00:30', 7.00, 0, 0, 7.00, 1, 1003, '65', '1', 5102, null),
    (104, 1, 1, 20, null, 1, current_date - 1, '09:30:00', 2.50, 0, 0, 2.50, 2, 1004, '65', '1', 5102, null),
    (201, 2, 1, 21, 1, 1, current_date - 1, null, 10.50, 0, 0, 10.50, 1, 2001, '65', '1', 5102, null);
insert into mv_venda_produto values
    (1001, 101, 1, 11, 1, 1, 1, 9.90, 0, 0, 9.90, 5.00, 9.90, '10:15:30', 20),
    (1002, 101, 1, 12, 2, 1, 1, 2.50, 0, 0, 2.50, 1.00, 2.50, '10:15:30', 20),
    (1003, 102, 1, 11, 1, 1, 1, 9.90, 0, 0, 9.90, 5.00, 9.90, '14:22:45', 20),
    (1004, 103, 1, 13, 1, 1, 1, 7.00, 0, 0, 7.00, 3.50, 7.00, '09:00:30', 20),
    (2001, 201, 2, 11, 1, 1, 1, 10.50, 0, 0, 10.50, 5.00, 10.50, null, 21);
insert into mv_venda_pagamento values (5001, 101, 1, 1, 12.40), (5002, 102, 1, 2, 9.90), (5003, 103, 1, 3, 7.00), (6001, 201, 2, 1, 10.50);

insert into mv_nota_saida (id_nota_saida, cod_filial, numero, tipo_nota, modelo, serie, data_emissao, data_saida, hora_saida, cfop, chave,
    tot_total_nota, situacao_xml, ind_oper, id_forma, id_pessoa, id_vendedor, data_in, hora_in) values
    (301, 1, 5001, 'N', '55', '1', current_date - 2, current_date - 2, '15:00:00', 5102, '35000011222333000181550010000050011000050010',
     47.40, 1, '1', 2, 2, 20, current_date - 2, '15:00:00');
insert into mv_nota_saida_itens (id_ns_itens, id_nota_saida, cod_filial, id_produto, item, quantidade, valor_unitario, subtotal, desconto,
    valor_total, p_custo, preco_custo, preco_custo_medio, data_in, hora_in) values
    (3011, 301, 1, 11, 1, 4, 9.40, 37.60, 0, 37.60, 5.00, 5.00, 5.10, current_date - 2, '15:00:00'),
    (3012, 301, 1, 12, 2, 4, 2.45, 9.80, 0, 9.80, 1.00, 1.00, 1.00, current_date - 2, '15:00:00');
insert into mv_nota_entrada (id_nota_ent, cod_filial, cod_nota_ent, numero, modelo, serie, data_emissao, data_lancamento, cfop, id_operacao,
    total_prod, total_nota, desconto, frete, seguro, outras_despesas, ipi, sit, data_in, hora_in) values
    (401, 1, 401, 8001, '55', '1', current_date - 4, current_date - 3, 1102, 2, 250, 250, 0, 0, 0, 0, 0, 'A', current_date - 3, '09:00');

insert into ctp_documento (id_pagar, cod_filial, cod_pagar, id_pessoa, data_emissao, data_vencimento, parcela, nr_documento, nota_fiscal,
    valor_original, valor_pago, valor_pagar, historico, sit_doc, situacao, sistema, sit) values
    (1, 1, 1, 30, current_date - 3, current_date + 10, 1, '8001/1', '8001', 250, 0, 250, 'Compra NF 8001', 0, 1, 'F', 'A'),
    (2, 1, 2, 30, current_date - 30, current_date - 1, 1, '7001/1', '7001', 80, 0, 80, 'Compra NF 7001', 0, 1, 'F', 'A');
insert into crb_documento (id_receber, cod_filial, cod_receber, id_pessoa, id_venda, data_emissao, data_vencimento, parcela, documento,
    valor_original, valor_pago, situacao, ok, sistema, sit, tipo, valor_pagar) values
    (1, 1, 1, 2, null, current_date - 1, current_date + 29, 1, '501/1', 23.70, 0, 1, 'N', 'F', 'A', 'D', 23.70),
    (2, 2, 1, 1, 201, current_date - 1, current_date + 30, 1, '201/1', 10.50, 0, 1, 'N', 'F', 'A', 'D', 10.50);

insert into est_promocao (id_pro, cod_pro, cod_filial, sem_validade, data_inicial, data_final, desc_promocao, tipo_promocao, desconto_per,
    inativar_promocao, sit, data_in, hora_in) values
    (1, 1, 1, 'N', current_date - 5, current_date + 5, 'Semana da Cola', 'NR', 10, 'N', 'A', current_date - 5, '08:00');
insert into est_promocao_produtos values (1, 1, 1, 1, 11, 8.90, 1, 0, null);
insert into est_promocao_filiais values (1, 1, 1, 1, 2, 'S');

insert into seg_tabela values ('pes_pessoa', 1, 30), ('pes_documento', 1, 3), ('pes_endereco', 1, 2), ('pes_telefone', 1, 2),
    ('pes_email', 1, 2), ('mv_pedido_venda', 1, 501), ('mv_pedido_venda_produto', 1, 2), ('est_promocao', 1, 1),
    ('est_promocao_produtos', 1, 1), ('est_promocao_filiais', 1, 1), ('est_estoque', 1, 2);
