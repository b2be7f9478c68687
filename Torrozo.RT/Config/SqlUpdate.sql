CREATE TABLE IF NOT EXISTS event_data (
    id bigserial PRIMARY KEY, event_id integer, event_enum text, level text, source text, description text, occur_time timestamp);
CREATE TABLE IF NOT EXISTS process_data (
    run_id uuid PRIMARY KEY, job_name text, recipe_name text, running_recipe_name text, lot_id text, wafer_id text, status text,
    process_begin_time timestamp, process_end_time timestamp);
CREATE TABLE IF NOT EXISTS process_step_data (
    id bigserial PRIMARY KEY, run_id uuid, time timestamp, type text, value text, description text);
CREATE TABLE IF NOT EXISTS leak_check_data (
    id uuid PRIMARY KEY, time timestamp, begin_pressure double precision, end_pressure double precision, leak_rate double precision,
    check_time integer, status text);
CREATE TABLE IF NOT EXISTS data_collection (id bigserial PRIMARY KEY, time timestamp, data jsonb);
