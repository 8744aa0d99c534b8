-- Datos del back end Kactus de prueba (stand-in): tablas y filas iniciales
CREATE TABLE usuarios (login TEXT PRIMARY KEY, password TEXT, tip_usu TEXT, cod_usu TEXT, des_emp TEXT, nombre TEXT, nivel INTEGER);
CREATE TABLE reportes (cod_rep TEXT PRIMARY KEY, consulta TEXT);
CREATE TABLE programas (cod_prog TEXT PRIMARY KEY, ruta TEXT, modalidad TEXT);
CREATE TABLE salidas (cod_prog TEXT PRIMARY KEY, fecha DATETIME);
CREATE TABLE rmt (num INTEGER PRIMARY KEY, datos TEXT);
INSERT INTO usuarios VALUES ('admin', 'kactus', 'A', '1', 'Kactus S.A.', 'Administrador', 9);
INSERT INTO usuarios VALUES ('nomina', 'nomina', 'U', '2', 'Kactus S.A.', 'Analista de nomina', 1);
INSERT INTO programas VALUES ('NM001', 'C:\Kactus\Nomina\KNmLiqui.exe', 'W');
INSERT INTO programas VALUES ('NM002', 'C:\Kactus\Nomina\KNmIpres.exe', 'C');
INSERT INTO reportes VALUES ('1', 'SELECT cod_prog, ruta FROM programas ORDER BY cod_prog');
INSERT INTO reportes VALUES ('2', 'SELECT login, nombre FROM usuarios ORDER BY login');
