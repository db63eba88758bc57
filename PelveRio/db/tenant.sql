-- Tenant database of one company: the tables and columns that the reports, the runner and TenantDb read.
CREATE TABLE company (id bigint PRIMARY KEY, company_name text);
CREATE TABLE branch (id bigint PRIMARY KEY, branch_code text, branch_name text, company_id bigint, deleted_at timestamp);
CREATE TABLE supplier (id bigint PRIMARY KEY, company text, deleted_at timestamp);
CREATE TABLE brand (id bigint PRIMARY KEY, description text, deleted_at timestamp);
CREATE TABLE icategory (id bigint PRIMARY KEY, description text, deleted_at timestamp);
CREATE TABLE igroup (id bigint PRIMARY KEY, description text, deleted_at timestamp);
CREATE TABLE isgroup (id bigint PRIMARY KEY, description text, deleted_at timestamp);
CREATE TABLE colour (id bigint PRIMARY KEY, description text, deleted_at timestamp);
CREATE TABLE size (id bigint PRIMARY KEY, description text, deleted_at timestamp);
CREATE TABLE season (id bigint PRIMARY KEY, description text, deleted_at timestamp);
CREATE TABLE style (id bigint PRIMARY KEY, description text);
CREATE TABLE ecomm_module (id bigint PRIMARY KEY, description text);
CREATE TABLE employee (id bigint PRIMARY KEY, login_name text);

CREATE TABLE product (
    id               bigint PRIMARY KEY,
    ean              text,
    supp_ref         text,
    description      text,
    supplier_id      bigint,
    brand_id         bigint,
    icategory_id     bigint,
    igroup_id        bigint,
    isgroup_id       bigint,
    colour_id        bigint,
    size_id          bigint,
    season_id        bigint,
    style_id         bigint,
    e_comm_module_id bigint,
    first_cost       numeric,
    average_cost     numeric,
    last_cost        numeric,
    price            numeric,
    promo_price      numeric,
    promo_en_date    date,
    markup           numeric,
    gp               numeric,
    e_commerce       boolean,
    inventory        boolean,
    created_at       timestamp,
    deleted_at       timestamp
);

CREATE TABLE stock (
    id           bigserial PRIMARY KEY,
    branch_id    bigint,
    product_id   bigint,
    on_hand      numeric,
    on_order     numeric,
    transit      numeric,
    storage      numeric,
    qty_onhand   numeric,
    qty_reserved numeric,
    qty_transit  numeric,
    qty_storage  numeric,
    deleted_at   timestamp
);

CREATE TABLE stock_age (
    id          bigserial PRIMARY KEY,
    branch_id   bigint,
    product_id  bigint,
    created_age numeric,
    grv_age     numeric,
    ibt_age     numeric,
    deleted_at  timestamp
);

CREATE TABLE grv_detail (
    id         bigserial PRIMARY KEY,
    branch_id  bigint,
    product_id bigint,
    quantity   numeric,
    deleted_at timestamp
);

CREATE TABLE ibt_detail (
    id         bigserial PRIMARY KEY,
    branch_id  bigint,
    branch_to  bigint,
    product_id bigint,
    quantity   numeric,
    deleted_at timestamp
);

CREATE TABLE invoice_header (
    id          bigserial PRIMARY KEY,
    invoice_no  text,
    shift_no    bigint,
    branch_id   bigint,
    employee_id bigint,
    type        text,
    status      text,
    void        boolean,
    date        timestamp,
    deleted_at  timestamp
);

CREATE TABLE invoice_detail (
    id                bigserial PRIMARY KEY,
    invoice_header_id bigint,
    invoice_no        text,
    shift_no          bigint,
    branch_id         bigint,
    product_id        bigint,
    date              timestamp,
    quantity          numeric,
    total_bt          numeric,
    vat               numeric,
    total_at          numeric,
    discount          numeric,
    profit            numeric,
    void              boolean,
    deleted_at        timestamp
);

CREATE TABLE stock_snapshot (
    as_at_date         date,
    branch_id          bigint,
    product_id         bigint,
    brand              text,
    category           text,
    igroup             text,
    isgroup            text,
    ean                text,
    supplier_ref       text,
    size               text,
    colour             text,
    style              text,
    season             text,
    description        text,
    price              numeric,
    promo_price        numeric,
    on_hand            numeric,
    lastval_on_hand    numeric,
    retail_val_on_hand numeric,
    first_val_on_hand  numeric,
    avg_val_on_hand    numeric,
    created_at         timestamp,
    created_by         text,
    updated_at         timestamp,
    updated_by         text
);

CREATE TABLE rfid_tag (
    id           bigserial PRIMARY KEY,
    tag_id       text,
    tid          text,
    branch_id    bigint,
    product_id   bigint,
    ean          text,
    bin_no       text,
    date_enabled timestamp,
    printed_date timestamp,
    boe_ref      text,
    boe_line     integer,
    owner_branch bigint,
    enabled      boolean,
    disabled     boolean,
    deleted_at   timestamp
);

CREATE TABLE processjobs (
    id                 bigserial PRIMARY KEY,
    job_name           text,
    jparams            text,
    login_name         text,
    status             text,
    datetime_submitted timestamp,
    datetime_completed timestamp
);
