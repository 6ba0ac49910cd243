-- Tables of the payment reconciliation; the program runs this at start.
CREATE TABLE IF NOT EXISTS order_form_payment (
    id uuid PRIMARY KEY,
    application_id uuid NOT NULL,
    transaction_id text,
    customer_name text,
    description text,
    amount numeric NOT NULL,
    submitted_time timestamp NOT NULL,
    status_enum_obj int NOT NULL,
    metadata_content text
);

CREATE TABLE IF NOT EXISTS transaction_control_period (
    id uuid PRIMARY KEY,
    application_id uuid NOT NULL,
    name text,
    from_date timestamp,
    to_date timestamp,
    is_completed_upload_file boolean,
    is_allow_to_upload_file boolean,
    is_error_upload_file boolean,
    is_allow_to_download_file boolean,
    status_enum_obj int,
    updated_by uuid,
    updated_time timestamp
);

-- A record's id is made from its transaction id, so two applications may hold the same id.
CREATE TABLE IF NOT EXISTS order_form_payment_transaction_control (
    id uuid NOT NULL,
    application_id uuid NOT NULL,
    period_id uuid NOT NULL,
    transaction_id text,
    order_number text,
    customer_name text,
    description text,
    amount numeric NOT NULL,
    submitted_time timestamp,
    status_enum_obj int NOT NULL,
    metadata_content text,
    PRIMARY KEY (application_id, id)
);
