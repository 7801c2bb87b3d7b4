CREATE TABLE version_table (item TEXT, version INTEGER);
INSERT INTO version_table (item, version) VALUES ('database', 0);
CREATE TABLE domain_table (domain TEXT, suffix TEXT, first_letter TEXT, black_listed INTEGER);
CREATE TABLE user_domain_table (domain TEXT UNIQUE, suffix TEXT, first_letter TEXT, black_listed INTEGER, source INTEGER, expiration_date TEXT);
CREATE TABLE badword_table (bad_word TEXT, score INTEGER);
CREATE TABLE suffix_table (suffix TEXT);
