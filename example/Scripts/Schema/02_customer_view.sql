CREATE OR REPLACE VIEW customer_names AS SELECT name FROM customer
GO
DO $$ BEGIN RAISE NOTICE 'customer_names is ready in %', current_database(); END $$
GO
