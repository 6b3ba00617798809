-- Database of the application server's stand-in.
CREATE TABLE IF NOT EXISTS usuarios (usuario TEXT PRIMARY KEY, clave TEXT);
CREATE TABLE IF NOT EXISTS programas (codigo TEXT PRIMARY KEY, ruta TEXT);
CREATE TABLE IF NOT EXISTS bitacora (operacion TEXT, usuario TEXT, empresa TEXT, datos TEXT);
INSERT OR IGNORE INTO usuarios (usuario, clave) VALUES ('admin', 'admin');
