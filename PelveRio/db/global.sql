-- Global database: registered companies, their users and the report job queue.
CREATE TABLE companies (
    id           bigserial PRIMARY KEY,
    company_name text,
    db_name      text,
    license_key  text
);

CREATE TABLE app_users (
    id            bigserial PRIMARY KEY,
    username      text NOT NULL,
    company_id    bigint REFERENCES companies (id),
    password_hash text,
    is_active     boolean NOT NULL DEFAULT TRUE,
    jparams       jsonb
);

CREATE TABLE process_jobs (
    id          bigserial PRIMARY KEY,
    job_name    text,
    report_name text,
    login_name  text,
    jparams     jsonb,
    status      text NOT NULL DEFAULT 'PENDING',
    branch_id   integer,
    terminal_no integer,
    created_at  timestamptz NOT NULL DEFAULT now(),
    updated_at  timestamptz,
    updated_by  text
);
