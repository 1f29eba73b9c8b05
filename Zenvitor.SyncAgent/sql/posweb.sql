-- The POS web tables the sync agent reads and writes (MySQL / MariaDB).
-- erp_key links a row to its ERP row ("SALA:3"); sync_state is PENDING for a row changed at the POS
-- that still has to reach the ERP, then SYNCED or ERROR.
CREATE TABLE IF NOT EXISTS categorias (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    company_id VARCHAR(64) NOT NULL,
    erp_key VARCHAR(100) NOT NULL,
    parent_id BIGINT NOT NULL DEFAULT 0,
    nome VARCHAR(200) NOT NULL,
    descricao VARCHAR(500) NULL,
    ordem INT NOT NULL DEFAULT 0,
    ativo TINYINT(1) NOT NULL DEFAULT 1,
    UNIQUE KEY uq_categorias_erp (company_id, erp_key)
);

CREATE TABLE IF NOT EXISTS salas (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    company_id VARCHAR(64) NOT NULL,
    erp_key VARCHAR(100) NULL,
    codigo VARCHAR(50) NULL,
    nome VARCHAR(200) NOT NULL,
    descricao VARCHAR(500) NULL,
    ordem INT NOT NULL DEFAULT 0,
    ativo TINYINT(1) NOT NULL DEFAULT 1,
    sync_state VARCHAR(10) NOT NULL DEFAULT 'SYNCED',
    UNIQUE KEY uq_salas_erp (company_id, erp_key)
);

CREATE TABLE IF NOT EXISTS mesas (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    company_id VARCHAR(64) NOT NULL,
    erp_key VARCHAR(100) NULL,
    sala_id BIGINT NOT NULL,
    codigo VARCHAR(50) NOT NULL,
    nome VARCHAR(200) NULL,
    lugares INT NOT NULL DEFAULT 0,
    ordem INT NOT NULL DEFAULT 0,
    ativo TINYINT(1) NOT NULL DEFAULT 1,
    sync_state VARCHAR(10) NOT NULL DEFAULT 'SYNCED',
    UNIQUE KEY uq_mesas_erp (company_id, erp_key)
);

CREATE TABLE IF NOT EXISTS produtos (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    company_id VARCHAR(64) NOT NULL,
    erp_key VARCHAR(100) NOT NULL,
    codigo VARCHAR(50) NOT NULL,
    nome VARCHAR(200) NOT NULL,
    descricao VARCHAR(500) NULL,
    categoria_id BIGINT NOT NULL DEFAULT 0,
    preco DECIMAL(18,4) NOT NULL DEFAULT 0,
    taxa_iva DECIMAL(9,4) NOT NULL DEFAULT 0,
    stock DECIMAL(18,4) NOT NULL DEFAULT 0,
    ativo TINYINT(1) NOT NULL DEFAULT 1,
    imagem VARCHAR(500) NULL,
    UNIQUE KEY uq_produtos_erp (company_id, erp_key),
    KEY ix_produtos_codigo (company_id, codigo)
);

CREATE TABLE IF NOT EXISTS produto_destinos (
    produto_id BIGINT NOT NULL,
    destino VARCHAR(50) NOT NULL,
    PRIMARY KEY (produto_id, destino)
);

CREATE TABLE IF NOT EXISTS produto_modificadores (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    company_id VARCHAR(64) NOT NULL,
    erp_key VARCHAR(100) NOT NULL,
    produto_pai_codigo VARCHAR(50) NOT NULL,
    produto_codigo VARCHAR(50) NOT NULL,
    descricao VARCHAR(200) NULL,
    quantidade DECIMAL(18,4) NOT NULL DEFAULT 1,
    preco DECIMAL(18,4) NOT NULL DEFAULT 0,
    taxa_iva DECIMAL(9,4) NOT NULL DEFAULT 0,
    stock DECIMAL(18,4) NOT NULL DEFAULT 0,
    opcional TINYINT(1) NOT NULL DEFAULT 1,
    mostra_documento TINYINT(1) NOT NULL DEFAULT 1,
    mostra_valor TINYINT(1) NOT NULL DEFAULT 1,
    move_stock TINYINT(1) NOT NULL DEFAULT 1,
    ativo TINYINT(1) NOT NULL DEFAULT 1,
    UNIQUE KEY uq_modificadores_erp (company_id, erp_key)
);

CREATE TABLE IF NOT EXISTS reservas (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    company_id VARCHAR(64) NOT NULL,
    erp_key VARCHAR(100) NULL,
    estado VARCHAR(20) NOT NULL,
    data_hora DATETIME NOT NULL,
    pessoas INT NOT NULL DEFAULT 2,
    cliente_id VARCHAR(50) NULL,
    cliente_nome VARCHAR(200) NOT NULL,
    cliente_telefone VARCHAR(50) NULL,
    cliente_email VARCHAR(200) NULL,
    mesa_preferida_id BIGINT NULL,
    mesa_id BIGINT NULL,
    preferencias VARCHAR(500) NULL,
    notas VARCHAR(1000) NULL,
    apagada TINYINT(1) NOT NULL DEFAULT 0,
    sync_state VARCHAR(10) NOT NULL DEFAULT 'SYNCED',
    UNIQUE KEY uq_reservas_erp (company_id, erp_key)
);
