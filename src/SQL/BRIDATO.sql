-- Schéma de ce que la bibliothèque BRIDATO lit ou appelle sur le serveur MariaDB/MySQL.
-- Rejouable sur une base existante : ne crée que ce qui manque.   mariadb base < BRIDATO.sql

-- Paramètres de la base : RecupererVersionBase lit la section VERSION, entrée VERSION_BASE
CREATE TABLE IF NOT EXISTS parametre (
  PAR_SECTION varchar(50) NOT NULL,
  PAR_ENTREE varchar(50) NOT NULL,
  PAR_VAL varchar(255),
  PRIMARY KEY (PAR_SECTION, PAR_ENTREE)
);

-- Journal des requêtes pour la réplication des nomades (BRIDATOEnrLog)
CREATE TABLE IF NOT EXISTS LOG (
  LOG_ID bigint NOT NULL AUTO_INCREMENT PRIMARY KEY,
  REP_ID bigint NOT NULL DEFAULT 0,
  LOG_TABLE varchar(64),
  LOG_I_TYPEREQ int NOT NULL DEFAULT 0,
  LOG_DATE char(8),
  LOG_HEURE char(8),
  LOG_NOM_PRIMARY varchar(64),
  LOG_MEMO_SQL longtext
);

-- Clés de chaque requête journalisée : valeur de la clé primaire et rubriques de filtre (BRIDATOEnrLogCles)
CREATE TABLE IF NOT EXISTS LOG_CLES (
  LOGCLES_ID bigint NOT NULL AUTO_INCREMENT PRIMARY KEY,
  LOG_ID bigint NOT NULL,
  LOGCLES_PRIMARY_VAL varchar(255),
  COL_CODE varchar(50),
  ADR_ID bigint NOT NULL DEFAULT 0,
  EXO_CODE varchar(50),
  KEY (LOG_ID)
);

-- Rubriques de filtre (ADR_ID, EXO_CODE, COL_CODE) de chaque table répliquée (BRIDATOEnrParamReplique)
CREATE TABLE IF NOT EXISTS PARAM_REPLIQUE (
  PARAMREP_TABLE varchar(64) NOT NULL PRIMARY KEY,
  PARAMREP_RUBRIQUE varchar(255),
  PARAMREP_RUBRIQUELIAISON varchar(255),
  PARAMREP_TABLEMAITRE varchar(64)
);

-- Dernier identifiant donné par AZUUID pour chaque table et chaque plage
CREATE TABLE IF NOT EXISTS AZUUID_COMPTEUR (
  AZU_TABLE varchar(64) NOT NULL,
  AZU_MIN bigint NOT NULL,
  AZU_ID bigint NOT NULL,
  PRIMARY KEY (AZU_TABLE, AZU_MIN)
);

-- Identifiant suivant de la table dans la plage [piMin, piMax] (le premier est piMin, puis de piPas en piPas)
DELIMITER //
CREATE FUNCTION IF NOT EXISTS AZUUID(psTable varchar(64), piMin bigint, piMax bigint, piPas int) RETURNS bigint
  NOT DETERMINISTIC MODIFIES SQL DATA
BEGIN
  DECLARE iId bigint;
  INSERT INTO AZUUID_COMPTEUR (AZU_TABLE, AZU_MIN, AZU_ID) VALUES (psTable, piMin, piMin)
    ON DUPLICATE KEY UPDATE AZU_ID = AZU_ID + piPas;
  SELECT AZU_ID INTO iId FROM AZUUID_COMPTEUR WHERE AZU_TABLE = psTable AND AZU_MIN = piMin;
  IF iId > piMax THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'AZUUID : plage d''identifiants épuisée';
  END IF;
  RETURN iId;
END//
DELIMITER ;
