-- Customers, owned by the login set in config.xml
CREATE TABLE IF NOT EXISTS customer (id integer PRIMARY KEY, name text NOT NULL)
GO
ALTER TABLE customer OWNER TO $(Owner)
GO
