-- Document numbering (SequenceNumbering): one row per module and company.
CREATE TABLE IF NOT EXISTS docno_setting (
    module_code      varchar(50)  NOT NULL,
    company_code     varchar(50)  NOT NULL,
    sub_id           varchar(50)  NOT NULL DEFAULT '',
    disc_id          varchar(50)  NOT NULL DEFAULT '',
    year_sub_id      varchar(50)  NOT NULL DEFAULT '',
    month_sub_id     varchar(50)  NOT NULL DEFAULT '',
    date_sub_id      varchar(50)  NOT NULL DEFAULT '',
    year_disc        varchar(10)  NOT NULL DEFAULT '',
    month_disc       varchar(10)  NOT NULL DEFAULT '',
    date_disc        varchar(10)  NOT NULL DEFAULT '',
    sp_name          varchar(10)  NOT NULL DEFAULT '',
    dept             varchar(50)  NOT NULL DEFAULT '',
    leading_zero_qty integer      NOT NULL DEFAULT 0,
    next_no          bigint       NOT NULL DEFAULT 0,
    last_no          varchar(100) NOT NULL DEFAULT '',
    PRIMARY KEY (module_code, company_code)
);

CREATE TABLE IF NOT EXISTS docno_log (
    module_code  varchar(50) NOT NULL,
    company_code varchar(50) NOT NULL,
    seq_no       bigint      NOT NULL
);
