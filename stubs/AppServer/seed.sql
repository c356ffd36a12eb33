-- Stand-in for the application server: the data it starts with, in an in-memory database.
CREATE TABLE usuarios (usuario TEXT PRIMARY KEY, clave TEXT NOT NULL, empresa TEXT NOT NULL);
INSERT INTO usuarios VALUES ('admin', 'admin123', 'EMP01'), ('consulta', 'consulta1', 'EMP02');

CREATE TABLE programas (codigo TEXT PRIMARY KEY, ruta TEXT NOT NULL);
INSERT INTO programas VALUES ('NMNOMINA', 'C:\Kactus\Nomina\Nomina.exe'), ('GNEMPRE', 'C:\Kactus\General\Empresas.exe');

CREATE TABLE empleados (codigo INTEGER PRIMARY KEY, nombre TEXT NOT NULL, salario REAL, fecha_retiro TEXT);
INSERT INTO empleados VALUES (1, 'Ana Gomez', 2500000, NULL), (2, 'Luis Perez', 1800000, NULL), (3, 'Marta Ruiz', 3100000, '2025-06-30');

CREATE TABLE salidas (usuario TEXT, empresa TEXT, programa TEXT, fecha TEXT);
CREATE TABLE rmt (usuario TEXT, empresa TEXT, datos TEXT);
